/*
 * Stand-in for the embedded script editor (TextEditor.dll). The package calls View and ViewText by
 * name through ExtendedViewer. View shows a file in a window with a text box, read-only when asked,
 * and writes the changed text back to the file when the window closes; ViewText shows a text under
 * its title.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Green.DbTools
{
	public class ViewScriptControl
	{
		public void View(string file, bool asReadOnly)
		{
			string text = File.ReadAllText(file);
			string changed = Show(text, Path.GetFileName(file), asReadOnly);
			if (!asReadOnly && changed != text)
				File.WriteAllText(file, changed);
		}

		public void ViewText(string text, string title)
		{
			Show(text, title, true);
		}

		/// <summary>
		/// Shows the text modally and returns it as it stands when the window closes.
		/// </summary>
		private static string Show(string text, string title, bool asReadOnly)
		{
			using (Form form = new Form())
			using (TextBox box = new TextBox())
			{
				form.Text = title;
				form.ClientSize = new Size(600, 400);
				box.Multiline = true;
				box.ScrollBars = ScrollBars.Both;
				box.Dock = DockStyle.Fill;
				box.ReadOnly = asReadOnly;
				box.Text = text;
				form.Controls.Add(box);
				form.ShowDialog();
				return box.Text;
			}
		}
	}
}
