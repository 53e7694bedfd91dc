// Stand-in for the host program's on-screen keypad (QUAVORIX.FrontEnd.UserInterface): a small modal form asking one text.
using System.Drawing;
using System.Windows.Forms;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;

namespace QUAVORIX.FrontEnd.UserInterface
{
	/// <summary>Modal form with a text box and OK/Cancel buttons, the keypad of BLogic.AlphaKeypad / NumericKeypad.</summary>
	public class KeypadForm : Form
	{
		private readonly TextBox box = new TextBox { Bounds = new Rectangle(10, 10, 360, 30) };

		public KeypadForm(KeypadParameters parameters)
		{
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(10, 50, 100, 40) };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(270, 50, 100, 40) };
			if (parameters.MaxLength > 0)
				box.MaxLength = parameters.MaxLength;
			Controls.Add(box);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(380, 100);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			Text = parameters.Title;
		}

		/// <summary>Shows the form: the typed text after OK, null after Cancel.</summary>
		public KeypadResult Ask()
		{
			return ShowDialog() == DialogResult.OK ? new KeypadResult { StringValue = box.Text } : null;
		}
	}
}
