// Stand-in for the host program's form helpers (QUAVORIX.FrontEnd.UserInterface): form translation and the list of visible forms.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace QUAVORIX.FrontEnd.UserInterface
{
	public static class UserInterfaceHelper
	{
		/// <summary>The application's open forms that are visible now.</summary>
		public static IEnumerable<Form> VisibleForms
		{
			get { return Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList(); }
		}

		/// <summary>There is no dictionary (Trl.T gives a caption back as it is), so the captions stay as written.</summary>
		public static void TranslateForm(Form f)
		{
		}
	}
}
