/*
 * Deploys a database in two phases. Execute connects to master and lets the subclass check the
 * server version and handle an existing or missing database. It then runs the scripts either on a
 * BackgroundWorker or inline on the calling thread. The worker connects to the target database and
 * runs the before-script, schema, data and after-script resources in that order; the first failure
 * marks the run as failed and deletes the database when NewDatabase is set. Completion reports
 * success or error to the AbstractProgress unless Abort was called.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;

namespace Green.DbTools
{
    /// <summary>
    /// Summary description for Deploy.
    /// </summary>
    public abstract class Deploy
    {
        /// <summary>
        /// When true, a failed script makes OnError delete the database.
        /// </summary>
        private bool _newDatabase = false;
        System.ComponentModel.BackgroundWorker worker;
        protected bool _error = false;
        /// <summary>
        /// Master connection opened by Execute; DropDataBase, Abort and the completion handler
        /// reuse and close it.
        /// </summary>
        private SqlConnection _con;
        private bool _dataBaseCreated = false;
        private bool _winauth = false;
        private AbstractProgress _progress;


        private RunWorkerCompletedEventHandler _workComplete;
        private Green.EasySql.ScriptExecuter _executor = new Green.EasySql.ScriptExecuter();

        private string _server = string.Empty;
        private string _database = string.Empty;
        private string _user = string.Empty;
        private string _password = string.Empty;
        private string _debugFile = string.Empty;
        /// <summary>
        /// Resource names already extracted; ResourceToFile checks it so the same resource is not
        /// unpacked twice.
        /// </summary>
        private List<string> _fileCache = new List<string>();

        protected string _schemaFile = string.Empty;
        protected string _dataFile = string.Empty;
        protected string _readmeFile = string.Empty;
        protected string _extraFileBefore = string.Empty;
        protected string _extraFileAfter = string.Empty;

        public Deploy()
        {
            // One worker per instance, with its handlers attached once here; Execute adds any
            // work_complete subscribers before starting it.
            worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork
                += new System.ComponentModel.DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted
                += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        public bool NewDatabase
        {
            get { return _newDatabase; }
            set { _newDatabase = value; }
        }

        public bool DataBaseCreated
        {
            get { return _dataBaseCreated; }
            set { _dataBaseCreated = value; }
        }

        public Green.EasySql.ScriptExecuter Executor
        {
            get { return _executor; }
            set { _executor = value; }
        }

        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        public bool Winauth
        {
            get { return _winauth; }
            set { _winauth = value; }
        }

        public string User
        {
            get { return _user; }
            set { _user = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public AbstractProgress ProgressType
        {
            get { return _progress; }
            set { _progress = value; }
        }

        public string DebugFile
        {
            get { return _debugFile; }
            set { _debugFile = value; }
        }

        public List<string> FileCache
        {
            get { return _fileCache; }
            set { _fileCache = value; }
        }
      
        public bool EndedInError
        {
            get { return _error; }
            set { _error = value; }
         }

        public string SchemaFile
        {
            get
            {
                // Reading this property extracts the resource on first access, so the getter has
                // side effects.
                _schemaFile = ResourceToFile(Settings.SchemaResource);
                return _schemaFile;
            }

            set { _schemaFile = value; }
        }

        public string DataFile
        {
            get
            {
                _dataFile = ResourceToFile(Settings.DataResource);
                return _dataFile; }
            set { _dataFile = value; }
        }

        public string ReadmeFile
        {
            get
            {
                _readmeFile = ResourceToFile(Settings.ReadmeResource);
                return _readmeFile; 
            }
        }

        public string ExtraFileBefore
        {
            get
            {
                _extraFileBefore = ResourceToFile(Settings.ExtraResourceBefore);
                return _extraFileBefore;
            }
        }

        public string ExtraFileAfter
        {
            get
            {
                _extraFileAfter = ResourceToFile(Settings.ExtraResourceAfter);
                return _extraFileAfter; 
            }
        }

        public event RunWorkerCompletedEventHandler work_complete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _workComplete += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _workComplete -= value; }
        }

        public virtual void EndError()
        {
            _error = true;
            _progress.EndError();
        }
        
        /// <summary>
        /// Execute Deploy Script
        /// </summary>
        /// <returns>bool indicates if it was executed correctly</returns>
        public bool Execute(bool asincron)
        {
            // Server checks and database creation run on master, because the target database may
            // not exist yet.
            _con = Utils.GetConnection(_server, _winauth, _user, _password, "master");
            try
            {
                _con.Open();
            }
            catch(Exception ex)
            {
                OnException(ex);
                return false;
            }

            // A subclass returning false from any of these hooks stops the deployment before any
            // script runs.
            if (!CheckServerVersion(_con))
            {
                _con.Close();
                return false;
            }

            if (Exists(_database, _con))
            {
                if (!OnDatabaseExists())
                {
                    _con.Close();
                    return false;
                }
            }
            else
            {
                if (!OnDataBaseNotExists(_con))
                {
                    _con.Close();
                    return false;
                }
            }

            if (asincron)
            {
                if (_workComplete != null)
                {
                    // Taken off first, so a second run does not call the subscribers twice.
                    worker.RunWorkerCompleted -= _workComplete;
                    worker.RunWorkerCompleted += _workComplete;
                }
                worker.RunWorkerAsync();
            }
            else
            {
                // The inline path calls the handlers directly with null sender and arguments, in
                // the order the worker would use, so subscribers must accept nulls.
                worker_DoWork(null, null);
                worker_RunWorkerCompleted(null, null);
                if (_workComplete != null)
                    _workComplete(null,null);
            }
            
            
            return true;
        }

        /// <summary>
        /// For a resource that is empty or already cached, returns the path from
        /// Utils.GetFullFileName. Otherwise it extracts and decompresses the resource, records it
        /// and returns that file. Example: the first SchemaFile read unpacks the schema; a second
        /// read only resolves the path.
        /// </summary>
        public string ResourceToFile(string resource)
        {
            string dbScriptFile = Utils.GetFullFileName(resource);

            if (!string.IsNullOrEmpty(resource) && !_fileCache.Contains(resource))
            {
               dbScriptFile = Utils.Decompress(Utils.Extract(resource));
               _fileCache.Add(resource);
            }
            return dbScriptFile;
        }

        public void DropDataBase()
        {
            if (_con.State != ConnectionState.Open)
            {
                _con.Open();    
            }
            // QuoteName keeps the name inside the brackets; the statement's result is ignored.
            var cm = new SqlCommand(string.Format("DROP DATABASE [{0}]",QuoteName(Database)), _con);
            cm.ExecuteScalar();
            _con.Close();
        }

        public void Abort()
        {
            // Setting Abort on the executor also makes the completion handler skip its success or
            // error report, so the cancel is the end state shown.
            _progress.EndCancel();
            _executor.Abort = true;
            worker.CancelAsync();
            _con.Close();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A run that threw on the worker failed too, and its new database is dropped.
            if (e != null && e.Error != null)
            {
                OnError();
            }
            if (!_executor.Abort)
            {
                if (!_error)
                {
                    _progress.EndSuccesfully();
                }
                else
                {
                    _progress.EndError();
                }
            }
            // The master connection is closed whatever the outcome.
            _con.Close();

            
        }

        private bool ExecuteFile(string resource,string file, string desc)
        {
            if (!string.IsNullOrEmpty(resource))
            {
                _progress.AddProgress(string.Format("Initializing {0} file",desc));
                // The caller's argument usually ran a property getter that already unpacked the
                // file and cached the resource, so this call only resolves the path; the file
                // parameter is overwritten either way.
                file = ResourceToFile(resource);
                _executor.ScriptFile = file;
                _progress.AddProgress(string.Format("Executing {0} file", desc));
                return _executor.ExecuteScript();
            }
            // An empty resource name counts as success, so optional scripts can be left unset.
            return true;
        }

        private void worker_DoWork(object sender,DoWorkEventArgs e)
        {
            // The failure flag is cleared for each run so an earlier failure does not carry over.
            _error = false;
            // Scripts run against the target database, not the master connection Execute used.
            SqlConnection con = Utils.GetConnection(_server,
                                                    _winauth,
                                                    _user,
                                                    _password, 
                                                    _database);
            _executor.Connection = con;

            if (!ExecuteFile(Settings.ExtraResourceBefore, ExtraFileBefore, "user script"))
            {

                OnError();
                return;
                
            }

            if (!ExecuteFile(Settings.SchemaResource, SchemaFile, "schema"))
            {
                OnError();
                return;
            }

            // Only this step passes the field instead of its property, so the data resource is
            // unpacked inside ExecuteFile instead.
            if (!ExecuteFile(Settings.DataResource, _dataFile, "data"))
            {
                OnError();
                return;
            }

            if (!ExecuteFile(Settings.ExtraResourceAfter, ExtraFileAfter, "user script"))
            {
                OnError();
                return;
            }
            con.Close();
        }
        
        public abstract bool OnDataBaseNotExists(SqlConnection con);
        public abstract bool OnDatabaseExists();
        public abstract void OnException(Exception ex);
        protected abstract bool CheckServerVersion(SqlConnection con);

        private void OnError()
        {
            _error = true;
            if (NewDatabase)
            {
                _progress.AddProgress("Deleting database");
                // Deletion uses the executor's connection to the target database.
                Utils.DeleteDatabase(Database, _executor.Connection);
            }
            // The failed step returned before worker_DoWork could close the target connection.
            _executor.Connection.Close();
        }

        private static string QuoteName(string name)
        {
            // Doubles ] for use inside [ ] identifiers, e.g. a]b becomes a]]b; null gives an empty
            // string.
            return name == null ? string.Empty : name.Replace("]", "]]");
        }

        private static string QuoteLiteral(string value)
        {
            // Doubles single quotes for N'...' literals, e.g. O'Hara becomes O''Hara; null gives
            // an empty string.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        protected bool Exists(string dbName,SqlConnection con)
        {
            int dbVersion = Utils.GetServerVersion(con);
            // Servers reporting version 8 are queried through master..sysdatabases and others
            // through sys.databases; the name is passed as a parameter.
            string databaseTable = dbVersion == 8 ? "master..sysdatabases" : "sys.databases";
            var cm = new SqlCommand(string.Format("SELECT * FROM {0} WHERE [name]= @name",databaseTable), con);
            cm.Parameters.AddWithValue("@name", dbName ?? string.Empty);
            // Any returned row means the database exists.
            return cm.ExecuteScalar() != null;
        }

        protected void CreateDataBase(string dbName, SqlConnection con)
        {
            var cm = new SqlCommand(string.Format("CREATE DATABASE [{0}]", QuoteName(dbName)), con);
            cm.ExecuteScalar();

            if (Settings.DbProperties != null)
            {
                // Each property is a format string with {0} replaced by the database name; a
                // failing property is skipped so the rest still run.
                foreach (var property in Settings.DbProperties)
                {
                    try
                    {
                        Utils.ExecuteScalar(con, string.Format(property, dbName));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        protected void CreateFileGroups(SqlConnection con)
        {
            try
            {
                // Nothing is added when the only filegroup is the default one, and a missing or
                // malformed FileGroups table also ends here through the catch.
                if (Settings.FileGroups.Rows.Count == 1 && Convert.ToBoolean(Settings.FileGroups.Rows[0]["is_default"]))
                {
                    return;
                }
            }
            catch
            {
                return;
            }
            
            //try to setup filegroup

            string filePath = null;
            try
            {
                //get sql server data dir from regisry
                const string getDataDir = @"
declare @rc int,
@dir nvarchar(4000)
exec @rc = master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE',N'Software\Microsoft\MSSQLServer\MSSQLServer',N'DefaultData', @dir output, 'no_output'

if (@dir is null)
begin
exec @rc = master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE',N'Software\Microsoft\MSSQLServer\Setup',N'SQLDataRoot', @dir output, 'no_output'
select @dir = @dir + N'\Data'
end 

select @dir";
                filePath = Utils.ExecuteScalar(con, getDataDir).ToString();
                
            }
            catch
            {
            }

            foreach (DataRow row in Settings.FileGroups.Rows)
            {
                if (Convert.ToBoolean(row["is_default"]))
                {
                    // The default filegroup already exists in the database, so only the others are
                    // added.
                    continue;
                }
                Utils.ExecuteScalar(con, string.Format("ALTER DATABASE [{0}] ADD FILEGROUP [{1}]",QuoteName(Database), QuoteName(row["name"].ToString())));
                // Without a data folder the filegroup is created with no file in it.
                if (filePath != null)
                {
                    //New Database data files
                    Utils.ExecuteScalar(con, 
                        string.Format("ALTER DATABASE [{0}] ADD FILE(NAME = N'{1}', FILENAME = N'{2}\\{1}' , SIZE = 1, FILEGROWTH = 10%) TO FILEGROUP [{3}]",
                        QuoteName(Database), QuoteLiteral(GetFileName(row["name"].ToString(), filePath.TrimEnd('\\'), con)), QuoteLiteral(filePath.TrimEnd('\\')),QuoteName(row["name"].ToString())));
                }
            }

        }

        public string GetFileName(string filename, string dir, SqlConnection con)
        {
            //Check to for file on SQL Server...

            var cm = new SqlCommand("master.dbo.xp_fileexist", con) 
            { CommandType = CommandType.StoredProcedure };
            bool flag = true;

            string newName = filename;
            int i = 1;
            try
            {

                // Tries name_data.mdf, then name1_data.mdf, name2_data.mdf and so on, until the
                // first value xp_fileexist returns reads false. Example: if Sales_data.mdf and
                // Sales1_data.mdf exist, Sales2_data.mdf is returned.
                while (flag)
                {
                    cm.Parameters.Clear();
                    cm.Parameters.Add(new SqlParameter("filename", Path.Combine(dir, newName + "_data.mdf")));
           
                    flag = Convert.ToBoolean(cm.ExecuteScalar());

                    if (flag)
                    {
                        newName = filename + i;
                        i++;
                    }
                }

            }
            catch
            {
                
            }
            // If the check throws, the last candidate name is returned unchecked.
            return newName + "_data.mdf";
        }
    }
}
