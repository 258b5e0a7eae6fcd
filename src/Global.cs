/*
 * Holds shared enums and string constants. The nested Settings class is reached as
 * Global.Settings. It holds fixed string names, most equal to the constant's own identifier, for
 * packaged resources and options such as the schema and data scripts, default login, run mode and
 * script access levels.
 */
using System;
using System.Windows.Forms;

namespace Green.DbTools
{
    /// <summary>
    /// Gui and Silent take 2 and 3 after Console = 1; no member is 0, so default(RunMode) matches
    /// none of them.
    /// </summary>
    public enum RunMode { Console = 1, Gui, Silent };
    /// <summary>
    /// Numbered the same way: Read, Write and Hide are 1, 2 and 3, with no member at 0.
    /// </summary>
    public enum eAccess { Read = 1, Write, Hide };
    
    public static class Global
    {
        public const string ProductVersion = "3.7";
        public const string Product = "Easy SQL tools";
        public static class Settings
        {
            public const string BannerText = "BannerText";
            public const string Namespace = "Green.DbTools";
            public const string TempExeFolder = @"\EasySqlExeTempFolder";
            public const string resSettings = "Green.DbTools.settings";
            public const string SiteUrl = @"http:\\www.packagesite.example";

            public const string DataResource = "DataResource";
            public const string SchemaResource = "SchemaResource";
            public const string ExtraScriptResourceBefore = "ExtraScriptResourceBefore";
            public const string ExtraScriptResourceAfter = "ExtraScriptResourceAfter";
            public const string ReadmeResource = "ReadmeResource";
            public const string DataBase = "DataBase";
            public const string Server = "Server";
            public const string DefaultUser = "DefaultUser";
            public const string DefaultPassword = "DefaultPassword";
            public const string WinAuth = "WinAuth";
            public const string Mode = "Mode";
            public const string TotalSteps = "TotalSteps";
            public const string OperationType = "OperationType";
            /// <summary>
            /// Among the names from DataResource down, this is the only one whose value differs
            /// from its identifier.
            /// </summary>
            public const string EntryPoint = "GenExe";
            public const string TextEditor = "TextEditor";
            public const string TextEditorEmbeded = "TextEditorEmbeded";
            public const string Banner = "Banner";
            public const string MakeLog = "MakeLog";
            public const string DatabaseFileGroups = "DatabaseFileGroups";
            public const string SqlVersion = "SqlVersion";
            public const string Summary = "Summary";
            public const string Warnings = "Warnings";
            public const string DbProperties = "DbProperties";
            public const string DataScriptAccess = "DataScriptAccess";
            public const string SchemaScriptAccess = "SchemaScriptAccess";
            public const string CustomScriptAccess = "CustomScriptAccess";
            public const string IncludeWarnings = "IncludeWarnings";
            public const string IncludeSummary = "IncludeSummary";
        }
    }
}
