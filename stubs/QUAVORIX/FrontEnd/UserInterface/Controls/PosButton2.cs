// Stand-in for the host program's touch button (QUAVORIX.FrontEnd.UserInterface.Controls): a plain Windows Forms button.
using System.Windows.Forms;

namespace QUAVORIX.FrontEnd.UserInterface.Controls
{
	/// <summary>Where a PosButton2 draws its image.</summary>
	public enum ImgPosition
	{
		Image = 5
	}

	/// <summary>
	/// Touch button. The drawing options are kept but the button draws as a standard one; a
	/// double click already gives two clicks on a Windows Forms button.
	/// </summary>
	public class PosButton2 : Button
	{
		public bool DisplaySkinCheckbox { get; set; }

		public bool DoubleClickToClick { get; set; }

		public bool DrawFocusRectangle { get; set; }

		public bool DrawInvalid { get; set; }

		public bool DrawPushed { get; set; }

		public bool DrawShadow { get; set; }

		public Control ForcedParent { get; set; }

		public ImgPosition ImagePosition { get; set; }

		public bool InvertedColors { get; set; }

		public int ShadowBorderDepth { get; set; }
	}
}
