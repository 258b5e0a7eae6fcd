/*
 * Defines the deployment tool's own switches on top of Params and exposes each one as a typed
 * property. The constructor relies on the protected base constructor, which parses nothing. It
 * sets AllowFilename and the accepted list first and then calls GetParams itself, because parsing
 * depends on both. Valued switches read as null when absent, and stand-alone switches read as true
 * when present.
 */
using System.Collections.Generic;

namespace Green.DbTools
{    
    public class Paramex: Params
    {
        /// <summary>
        /// The names are lowercase because GetParams stores lowercased keys and the properties
        /// below look them up case-sensitively.
        /// </summary>
        const string _pDatabase = "database";
        const string _pServer = "server";
        const string _pUser = "user";
        const string _pPassword = "password";
        const string _pWinauth = "winauth";
        const string _pErrorFile = "errorfile";
        const string _pSilent = "silent";
        const string _pHelp = "help";

        public Paramex(string[] args)
        {
            // With file names disallowed, any argument that does not start with a slash is
            // reported as an invalid parameter.
            AllowFilename = false;
            // The second Param argument marks silent, winauth and help as flags that take no
            // value; every other switch requires one.
            AcceptedParams.AddRange(new Param[]{new Param(_pDatabase),
                                                new Param(_pServer),
                                                new Param(_pUser),
                                                new Param(_pPassword),                                                
                                                new Param(_pSilent, true),
                                                new Param(_pWinauth, true),
                                                new Param(_pErrorFile),
                                                new Param(_pHelp, true)});
            _values = GetParams(args);
        }


        /// <summary>
        /// Returns null when /database was not given, so the caller can fall back to a default.
        /// </summary>
        public string Database
        {
            get
            {
                if (_values.ContainsKey(_pDatabase))
                {
                    return _values[_pDatabase];
                }
                return null;
            }
        }

        public string Server
        {
            get
            {
                if (_values.ContainsKey(_pServer))
                {
                    return _values[_pServer];
                }
                return null;
            }
        }

        public string User
        {
            get
            {
                if (_values.ContainsKey(_pUser))
                {
                    return _values[_pUser];
                }
                return null;
            }
        }

        public string Password
        {
            get
            {
                if (_values.ContainsKey(_pPassword))
                {
                    return _values[_pPassword];
                }
                return null;
            }
        }

        public string ErrorFile
        {
            get
            {
                if (_values.ContainsKey(_pErrorFile))
                {
                    return _values[_pErrorFile];
                }
                return null;
            }
        }

        /// <summary>
        /// True whenever /winauth appears; a flag has no value to read.
        /// </summary>
        public bool WinAuth
        {
            get { return _values.ContainsKey(_pWinauth); }
        }

        public bool Silent
        {
            get { return _values.ContainsKey(_pSilent); }
        }

        public bool Help
        {
            get { return _values.ContainsKey(_pHelp); }
        }
    }
}
