// Stand-in for the host program's form helpers (QUAVORIX.FrontEnd.UserInterface): form translation and the list of visible forms.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QUAVORIX.Translation;

namespace QUAVORIX.FrontEnd.UserInterface
{
	public static class UserInterfaceHelper
	{
		/// <summary>The application's open forms that are visible now.</summary>
		public static IEnumerable<Form> VisibleForms
		{
			get { return Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList(); }
		}

		/// <summary>Passes the captions of the form and of its controls (not typed text) through Trl.T.</summary>
		public static void TranslateForm(Form f)
		{
			f.Text = Trl.T(f.Text);
			TranslateControls(f.Controls);
		}

		private static void TranslateControls(Control.ControlCollection controls)
		{
			foreach (Control c in controls)
			{
				if (!(c is TextBoxBase) && !(c is ComboBox) && !string.IsNullOrEmpty(c.Text))
					c.Text = Trl.T(c.Text);
				TranslateControls(c.Controls);
			}
		}
	}
}
