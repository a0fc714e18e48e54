// Stand-in for the third-party FreeTextBox rich-text editor, which no package registry
// here serves: a plain multi-line text box, with the Text that WebLogsUserControl reads and sets.
using System.Web.UI.WebControls;

namespace FreeTextBoxControls
{
	public class FreeTextBox : TextBox
	{
		public FreeTextBox()
		{
			TextMode = TextBoxMode.MultiLine;
		}
	}
}
