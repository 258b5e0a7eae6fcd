/*
 * Exposes the packaged run settings as static properties that read a named resource set on every
 * access. Nothing is cached: each getter calls the shared ResourceManager, so replacing Manager
 * redirects all later reads. Value-typed settings (flags, counts, access levels, run mode, SQL
 * version) are unboxed directly, and strings come back as stored. Only MakeLog and TempFolder are
 * fixed in code rather than read from resources.
 */
using System;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Data;

namespace Green.DbTools
{
	#region Settings class

	/// <summary>
	/// Settings
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// Shared by every property; created once by the static constructor and replaceable through
		/// Manager.
		/// </summary>
		private static ResourceManager _manager = null;

		static Settings()
		{
			// Looks up the resource set in the executable that started the process, not in the
			// assembly holding this class, so each packaged executable supplies its own settings.
			_manager = new ResourceManager("Green.DbTools.settings", Assembly.GetEntryAssembly());
		}

		public static eAccess DataAccess
		{
			get
			{
				// If the resource is missing, GetObject returns null and the enum cast throws; the
				// same holds for every bool and int setting below.
				return (eAccess)_manager.GetObject("DataScriptAccess");
			}
		}

		public static eAccess SchemaAccess
		{
			get
			{
				return (eAccess)_manager.GetObject("SchemaScriptAccess");
			}
		}

		public static eAccess CustomScriptAccess
		{
			get
			{
				return (eAccess)_manager.GetObject("CustomScriptAccess");
			}
		}

		#region Members
		/// <summary>
		/// Resource manager
		/// </summary>
		public static ResourceManager Manager
		{
			get
			{
				return _manager;
			}
			set
			{
				// Takes effect on the next property read, since no value is cached.
				_manager = value;
			}
		}

		/// <summary>
		/// Operation type
		/// </summary>
		public static string OperationType
		{
			get
			{
				return _manager.GetString("OperationType");
			}
		}

		/// <summary>
		/// Banner
		/// </summary>
		public static System.Drawing.Image Banner
		{
			get
			{
				return (System.Drawing.Image)_manager.GetObject("Banner");
			}
		}

		/// <summary>
		/// Data resource
		/// </summary>
		public static string DataResource
		{
			get
			{
				return _manager.GetString("DataResource");
			}
		}

		/// <summary>
		/// Extra resource
		/// </summary>
		public static string ExtraResourceBefore
		{
			get
			{
				return _manager.GetString("ExtraScriptResourceBefore");
			}
		}

		public static string ExtraResourceAfter
		{
			get
			{
				return _manager.GetString("ExtraScriptResourceAfter");
			}
		}

		/// <summary>
		/// Schema resource
		/// </summary>
		public static string SchemaResource
		{
			get
			{
				return _manager.GetString("SchemaResource");
			}
		}

		/// <summary>
		/// Readme resource
		/// </summary>
		public static string ReadmeResource
		{
			get
			{
				return _manager.GetString("ReadmeResource");
			}
		}

		/// <summary>
		/// Is embedded editor used for viewing scripts
		/// </summary>
		public static bool TextEditorEmbeded
		{
			get
			{
				return (bool)_manager.GetObject("TextEditorEmbeded");
			}
		}

		/// <summary>
		/// Default database
		/// </summary>
		public static string DefaultDataBase
		{
			get
			{
				return _manager.GetString("DataBase");
			}
		}

		/// <summary>
		/// Default server
		/// </summary>
		public static string DefaultServer
		{
			get
			{
				return _manager.GetString("Server");
			}
		}

		/// <summary>
		/// Default user
		/// </summary>
		public static string DefaultUser
		{
			get
			{
				return _manager.GetString("DefaultUser");
			}
		}

		/// <summary>
		/// Default user password
		/// </summary>
		public static string DefaultPassword
		{
			get
			{
				return _manager.GetString("DefaultPassword");
			}
		}

		/// <summary>
		/// Is System DB using windows authentication
		/// </summary>
		public static bool WinAuth
		{
			get
			{
				return (bool)_manager.GetObject("WinAuth");
			}
		}

		/// <summary>
		/// Will log all actions. Almost useless for windows applications
		/// </summary>
		public static bool MakeLog
		{
			get
			{
				// Fixed to false; no resource is consulted.
				return false;
			}
		}

		/// <summary>
		/// Run mode
		/// </summary>
		public static RunMode Mode
		{
			get
			{
				return (RunMode)_manager.GetObject("Mode");
			}
		}

		/// <summary>
		/// Temporary folder for extracted scripts
		/// </summary>
		public static string TempFolder = "\\EasySqlExeTempFolder\\";

		/// <summary>
		/// Total steps
		/// </summary>
		public static int TotalSteps
		{
			get
			{
				return (int)_manager.GetObject("TotalSteps");
			}
		}

		/// <summary>
		/// Banner text
		/// </summary>
		public static string BannerText
		{
			get
			{
				return _manager.GetString("BannerText");
			}
		}

		public static string Warnings
		{
			get
			{
				return _manager.GetString("Warnings");
			}
		}

		public static string Summary
		{
			get
			{
				return _manager.GetString("Summary");
			}
		}

		/// <summary>
		/// DB File Groups
		/// </summary>
		public static DataTable FileGroups
		{
			get
			{
				return (DataTable)_manager.GetObject("DatabaseFileGroups");
			}
		}

		/// <summary>
		/// Version of the SQL that script was created on
		/// </summary>
		public static int Version
		{
			get
			{
				// Compared against the connected server's version in CheckServerVersion.
				return (int)_manager.GetObject("SqlVersion");
			}
		}

		public static System.Collections.Specialized.StringCollection DbProperties
		{
			get
			{
				// Uses as rather than a cast, so a missing resource or one of another type yields
				// null instead of throwing; callers must handle null.
				return _manager.GetObject("DbProperties") as System.Collections.Specialized.StringCollection;
			}
		}

		public static bool IncludeWarnings
		{
			get
			{
				return (bool)_manager.GetObject("IncludeWarnings");
			}
		}

		public static bool IncludeSummary
		{
			get
			{
				return (bool)_manager.GetObject("IncludeSummary");
			}
		}
		#endregion
	}
	#endregion
}
