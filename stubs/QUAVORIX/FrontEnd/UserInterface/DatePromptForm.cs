// Stand-in for the host program's date prompt (QUAVORIX.FrontEnd.UserInterface): a small modal form asking a date.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QUAVORIX.FrontEnd.UserInterface
{
	/// <summary>In/out parameters of DatePromptForm.RequestDate.</summary>
	public class PromptDateParameters
	{
		public string Title { get; set; }

		/// <summary>The date shown at first; the chosen date after OK.</summary>
		public DateTime DateValue { get; set; }
	}

	/// <summary>Modal form with a date picker and OK/Cancel buttons.</summary>
	public class DatePromptForm : Form
	{
		private readonly DateTimePicker picker = new DateTimePicker();

		public DatePromptForm()
		{
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(10, 50, 100, 40) };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(170, 50, 100, 40) };
			picker.Bounds = new Rectangle(10, 10, 260, 30);
			picker.Format = DateTimePickerFormat.Short;
			Controls.Add(picker);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(280, 100);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
		}

		/// <summary>Shows the form; on OK the chosen date (without time) goes into p.DateValue, otherwise p is left as it was.</summary>
		public void RequestDate(PromptDateParameters p)
		{
			Text = p.Title;
			picker.Value = p.DateValue;
			if (ShowDialog() == DialogResult.OK)
				p.DateValue = picker.Value.Date;
		}
	}
}
