/*
 * Writes deployment progress to the console. Each step title is printed without a line break and
 * finished with Done when the next step starts or the run succeeds.
 */
using System;

namespace Green.DbTools
{
    /// <summary>
    /// Summary description for ConsoleProgress.
    /// </summary>
    public class ConsoleProgress : AbstractProgress
    {
        /// <summary>
        /// Set by the first AddProgress and never cleared, so every later step and the success
        /// message first close the line in progress.
        /// </summary>
        private bool _lastItem = false;

        public ConsoleProgress()
        {

        }
        public void SetLastProgressItemDone()
        {
            if (!_lastItem)return;
            Print(" .........  Done.");
            PrintLine();
        }

        public void EndSuccesfully()
        {
            SetLastProgressItemDone();
            PrintLine();
            PrintLine("All operations completed successfully.");
            
        }
        /// <summary>
        /// No Done is printed here, so the step that failed is left unfinished on its line.
        /// </summary>
        public void EndError()
        {
            PrintLine();
            PrintLine("Operation completed with errors!");
        }
        public void EndCancel()
        {
            PrintLine();
            PrintLine("Operation Aborted by user!");
        }

        public void AddProgress(string title)
        {
            SetLastProgressItemDone();
            Print(title);
            _lastItem = true;
        }

        public void PrepareCancel()
        {
            
        }

        protected void Print(string msg)
        {
            System.Console.Write(msg);
        }

        protected void PrintLine(string msg)
        {
            System.Console.WriteLine(msg);
        }

        protected void PrintLine()
        {
            System.Console.WriteLine(string.Empty);
        }
    }
}
