/*
 * Runs one unpacked SQL script file against a database, batch by batch. The file is split at lines
 * that hold only GO; each non-empty batch runs on Connection and raises Progress once it is done.
 * A failing batch raises Error with the exception and its own text and stops the script, and so
 * does Abort, which lets no further batch start.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace Green.EasySql
{
	/// <summary>
	/// Carries a failed batch: the exception and the batch text in Info.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		private Exception _exception;
		private string _info;

		public ErrorEventArgs(Exception exception, string info)
		{
			_exception = exception;
			_info = info;
		}

		public Exception Exception
		{
			get { return _exception; }
		}

		public string Info
		{
			get { return _info; }
		}
	}

	public class ScriptExecuter
	{
		public delegate void ProgressHandler(object sender, int e);

		/// <summary>
		/// Raised after each executed batch with the number of batches run so far.
		/// </summary>
		public event ProgressHandler Progress;
		public event EventHandler<ErrorEventArgs> Error;

		private SqlConnection _connection;
		private string _scriptFile = string.Empty;
		private bool _abort = false;

		public SqlConnection Connection
		{
			get { return _connection; }
			set { _connection = value; }
		}

		public string ScriptFile
		{
			get { return _scriptFile; }
			set { _scriptFile = value; }
		}

		public bool Abort
		{
			get { return _abort; }
			set { _abort = value; }
		}

		/// <summary>
		/// Runs every batch of ScriptFile; false when one failed or the run was aborted.
		/// </summary>
		public bool ExecuteScript()
		{
			// A separator line holds GO alone, in any case, with blanks around it.
			string[] batches = Regex.Split(File.ReadAllText(_scriptFile), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			if (_connection.State == ConnectionState.Closed)
				_connection.Open();

			int executed = 0;
			foreach (string batch in batches)
			{
				if (_abort)
					return false;
				if (batch.Trim().Length == 0)
					continue;
				try
				{
					new SqlCommand(batch, _connection).ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					if (Error != null)
						Error(this, new ErrorEventArgs(ex, batch));
					return false;
				}
				executed++;
				if (Progress != null)
					Progress(this, executed);
			}
			return !_abort;
		}
	}
}
