/*
 * Base for a file compressor. Subclasses read InputFile, write OutputFile, set _step and _max, and
 * call OnProgress once per chunk. OnProgress raises the Progress event to any subscribers.
 */
using System;
using System.Data.SqlClient;
using System.IO.Compression;

namespace Green.DbTools
{
    /// <summary>
    /// Summary description for Compress.
    /// </summary>
   
    public abstract class Compresser
    {
        private ProgressHandler ProgressEvent;

        public string OutputFile
        {
            get { return _outFile; }
            set { _outFile = value;}
        }

        public string InputFile
        {
            get { return _inFile; }
            set { _inFile = value;}
        }

        #region Events
        public event ProgressHandler Progress
        {
            // Synchronized add and remove keep concurrent subscriptions from losing a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { ProgressEvent += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { ProgressEvent -= value; }

        }
        #endregion

        public abstract void Compress();
        public abstract void Uncompress();

        protected string _inFile = string.Empty;
        protected string _outFile = string.Empty;
        protected int _step = 0;
        protected int _max = 0;

        public delegate void ProgressHandler(object sender, ProgressEventArgs e);

         protected Compresser()
        {
        }

        protected void OnProgress()
        {
            if (ProgressEvent != null)
            {
                // Reports the current _step and only then advances it, so the first report has
                // Index 0; with no subscribers _step does not advance.
                ProgressEvent(this, new ProgressEventArgs(string.Empty, _step, _max));
                _step=_step+1;
           }
        }

    }
}
