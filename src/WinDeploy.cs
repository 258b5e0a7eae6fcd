/*
 * Window-based Deploy that answers the base class's callbacks with message boxes. It asks before
 * deploying to an older server and reports an existing database for a new install or a missing one
 * for an update. Otherwise it creates a missing database. Each false return follows an error
 * message or a declined prompt.
 */
using System;
using Green.EasySql;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Green.DbTools
{
    public class WinDeploy: Deploy
    {
        public WinDeploy(): base()
        {
        }

        protected override bool CheckServerVersion(SqlConnection con)
        {
            bool result = true;
            // Compares major versions only.
            int version = Utils.GetServerVersion(con.ServerVersion);
            // Prompts only when the package comes from a newer major version than the server:
            // package 11 against server 10 asks, while equal or older packages pass silently.
            // Answering No returns false.
            if (Settings.Version > version)
            {
                if (DialogResult.Yes != MessageBox.Show(
                        string.Format("The package was generated from a SQL Server version ({0}) database.\nThe selected server has installed SQL Server version ({1}).\nThe script might not be compatible.\nDo you want to proceed anyway?",
                                      Settings.Version, version), 
                                      "SQL Server version conflict", 
                                      MessageBoxButtons.YesNo, 
                                      MessageBoxIcon.Warning))
                {
                    result = false;
                }
            }
            return result;
        }

        #region Deploy callbacks

        public override bool OnDatabaseExists()
        {
            // For a new install an existing database is an error; otherwise deploying into it is
            // allowed.
            if (NewDatabase)
            {
                MessageBox.Show(
                    string.Format("The Database \"{0}\" already exists.{1}Deploy failed.", Database, Environment.NewLine),
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        public override bool OnDataBaseNotExists(SqlConnection con)
        {
            // An update requires the database to exist; any other operation type creates it.
            if (Settings.OperationType == "Update")
            {
                MessageBox.Show(
                    string.Format("Database \"{0}\"does not exist.{1}You can't perform an update procedure.", Database, Environment.NewLine),
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return false;
            }
            else
            {
                // Creates the database and then its file groups, and records that it was created
                // here before closing the connection.
                CreateDataBase(Database, con);
                CreateFileGroups(con);
                DataBaseCreated = true;
                con.Close();
                return true;
            }
        }

        public override void OnException(Exception ex)
        {
            Trace.WriteLine(ex.Message);
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        #endregion Deploy callbacks

    }
}
