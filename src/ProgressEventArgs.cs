/*
 * Carries one progress report: the step Index, the expected Total and an Action text, which
 * Compresser leaves empty.
 */
using System;
using System.Data.SqlClient;

namespace Green.DbTools
{
    /// <summary>
    /// Summary description for ProgressEventArgs.
    /// </summary>
    public class ProgressEventArgs
    {
        public int Total;
        public int Index;
        public string Action = string.Empty;
        public ProgressEventArgs() { }

        public ProgressEventArgs(string action,int current, int total)
        {
            Action = action;
            Index = current;
            Total = total;
        }
    }
}
