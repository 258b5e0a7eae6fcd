/*
 * Shared helpers for the deployment. They manage a hidden working folder under the system temp
 * path: unpacking and unzipping packaged files into it, and clearing it. They also build, query
 * and drop SQL Server connections and databases. The connection helpers open a closed connection
 * themselves and close only what they opened, except DeleteDatabase, which always closes it.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Green.DbTools
{    
    public static class Utils
    {
        public static string DataDir
        {
            get
            {
                // Plain concatenation, relying on GetTempPath ending in a separator; the folder is
                // created hidden on first use.
                string s = Path.GetTempPath() + Settings.TempFolder;
                if (!Directory.Exists(s))
                {
                    DirectoryInfo dinfo = Directory.CreateDirectory(s);
                    dinfo.Attributes = FileAttributes.Hidden;
                }
                return s;
            }
        }


        public static void DeleteDatabase(string database, SqlConnection con)
        {
            try
            {
                if (con.State == System.Data.ConnectionState.Closed)
                    con.Open();
                // A database cannot be dropped while it is the current one, so the drop runs from
                // master.
                con.ChangeDatabase("master");
                // Doubling ']' keeps a name such as a]b inside its brackets as [a]]b].
                Utils.ExecuteScalar(con, string.Format("DROP DATABASE [{0}]", database.Replace("]", "]]")));
            }
            catch (Exception ex)
            {
                // Failures are only traced, so callers cannot tell whether the drop happened.
                Trace.WriteLine(ex.Message);
            }
            finally
            {
                // Closes the connection even if the caller had opened it.
                con.Close();
            }
        }

        public static string GetFullFileName(string file)
        {
            // Lowercases the name and strips every ".gz", so "Schema.SQL.gz" maps to "schema.sql"
            // inside DataDir.
            return Path.Combine(DataDir, file.ToLower().Replace(".gz", string.Empty));
        }

        public static string Extract(string resourcefile)
        {
            FilePackager fp = new FilePackager();
            fp.InputFile = resourcefile;
            // The output path is DataDir plus the resource name, and that path is returned.
            fp.OutputFile = DataDir + resourcefile;
            fp.Unpackage();
            return fp.OutputFile;
        }

        public static string Decompress(string fileName)
        {
            GZipCompress gz = new GZipCompress();
            gz.InputFile = fileName;
            // Only the file name is lowercased, as GetFullFileName does: "C:\T\Data.SQL.gz"
            // becomes "C:\T\data.sql"; the compressed input is deleted once Uncompress returns.
            int nameStart = fileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1;
            gz.OutputFile = fileName.Substring(0, nameStart) + fileName.Substring(nameStart).ToLower().Replace(".gz", "");
            gz.Uncompress();
            File.Delete(fileName);
            return gz.OutputFile;
        }


        public static void SafeRead(string file, string defaultReader)
        {
            try
            {
                // Opens the file through its shell association and falls back to the given program
                // when that throws.
                Process.Start(file);
            }
            catch
            {
                Process.Start(defaultReader, file);
            }
        }

        public static void DeleteIfExists(string file)
        {
            try
            {
                if(File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception)
            {
            }
        }

        public static void CleanUp(string dir)
        {
            string d = Path.GetTempPath() + dir;
            if (Directory.Exists(d))
            {
                // Only top-level files are removed; subfolders and the folder itself remain, and
                // files that cannot be deleted are skipped.
                string[] files = Directory.GetFiles(d);
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch 
                    {
                        
                    }
                }
            }
        }


        public static SqlConnection GetConnection(string server, bool windowsIntegratedSecurity, string user, string password, string db)
        {
            SqlConnectionStringBuilder cnnStrBuilder = new SqlConnectionStringBuilder();
            cnnStrBuilder.DataSource = server;
            if (windowsIntegratedSecurity)
                cnnStrBuilder.IntegratedSecurity = true;
            else
            {
                cnnStrBuilder.IntegratedSecurity = false;
                cnnStrBuilder.UserID = user ;
                cnnStrBuilder.Password = password;
            }
            cnnStrBuilder.InitialCatalog = db;
            cnnStrBuilder.ApplicationName = "SqlExecuter";
            // Uses a 10-second connect timeout; the connection is returned unopened and the caller
            // owns it.
            cnnStrBuilder.ConnectTimeout = 10;
            return new SqlConnection(cnnStrBuilder.ConnectionString);
        }


        public static object ExecuteScalar(SqlConnection con, string query)
        {
            object result = null;
            bool openHere = false;
            // Opens only a closed connection and closes only one opened here, so a caller's open
            // connection is left as it was.
            if (con.State == System.Data.ConnectionState.Closed)
            {
                con.Open();
                openHere = true;
            }
            System.Data.SqlClient.SqlCommand cmd = new SqlCommand(query, con);
            try
            {
                result = cmd.ExecuteScalar();
            }
            finally
            {
                if (openHere)
                    con.Close();
            }
            return result;
        }


        public static int GetServerVersion(string fullVersion)
        {
            // Takes the major part before the first dot and drops leading zeros: "09.00.5000"
            // gives 9, and "10.50.1600" gives 10.
            string v = fullVersion.Substring(0, fullVersion.IndexOf('.'));
            return int.Parse(v.TrimStart('0'));
        }

        public static int GetServerVersion(SqlConnection con)
        {
            bool openHere = false;
            if (con.State == System.Data.ConnectionState.Closed)
            {
                con.Open();
                openHere = true;
            }
            // ServerVersion needs an open connection, hence the temporary open above.
            string version = con.ServerVersion;
            if ( openHere )
                con.Close();
            string v = version.Substring(0, version.IndexOf('.'));
            return int.Parse(v.TrimStart('0'));
        }
    }
}
