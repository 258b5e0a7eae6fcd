/*
 * Provides the default IScriptViewer, which shows a script file through its shell handler or
 * Notepad, and shows text in Notepad. View ignores asReadOnly, and ViewText ignores the title.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Green.DbTools
{    
    class DefaultViewer : IScriptViewer
    {
        public void View(string file, bool asReadOnly)
        {
            Utils.SafeRead(file, "notepad.exe");
        }

        public void ViewText(string text, string title)
        {
            // The text is written to a temp file and opened in Notepad, and the file is deleted
            // after a short pause. If writing or starting fails, the text is shown in a message
            // box instead.
            string fileName = Path.GetTempFileName();
            try
            {
                
                File.WriteAllText(fileName, text);
                Process.Start("notepad.exe", fileName);
            }
            catch
            {
                MessageBox.Show(text);
            }
            finally
            {
                // give it time to load the file
                Thread.Sleep(500);
                Utils.DeleteIfExists(fileName);
            }
        }
    }

    public interface IScriptViewer
    {
        void View(string file, bool asReadOnly);
        void ViewText(string text, string title);
    }

}
