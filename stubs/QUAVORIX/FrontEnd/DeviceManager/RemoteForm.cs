// Stand-in for the host program's remote-terminal forms (QUAVORIX.FrontEnd.DeviceManager): plain Windows Forms form, button, label and panel.
using System.Windows.Forms;
using QUAVORIX.FrontEnd.UserInterface.Controls;

namespace QUAVORIX.FrontEnd.DeviceManager
{
	/// <summary>Form shown on a remote terminal; it is placed where its Bounds say.</summary>
	public class RemoteForm : Form
	{
		public RemoteForm()
		{
			StartPosition = FormStartPosition.Manual;
		}

		/// <summary>Scale of fonts and heights for the terminal's screen (added to or multiplied into them); fixed here.</summary>
		public float FontFactor { get; } = 1.5F;

		public void AddControl(Control c)
		{
			Controls.Add(c);
		}
	}

	public class RemoteButton : PosButton2
	{
	}

	public class RemoteLabel : Label
	{
	}

	public class RemotePanel : Panel
	{
	}
}
