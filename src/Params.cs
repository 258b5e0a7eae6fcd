/*
 * Parses command-line arguments of the form /name, /name:value or /name=value against a list of
 * accepted Param entries. Results go into a name-to-value dictionary, and problems are collected
 * in an error text instead of being thrown. Whichever constructor runs, the accepted list and
 * AllowFilename must be set before GetParams, because parsing reads both. Callers then check
 * Errors and read results through GetValue, HasParam or HasValues.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Green.DbTools
{   
    public class Params
	 {
		 /// <summary>
		 /// Keys are lowercase parameter names; stand-alone flags are stored with an empty value.
		 /// </summary>
		 protected Dictionary<string, string> _values;
		 private bool _allowFilename = true;
		 private string _fileName = string.Empty;
		 private string _errors = string.Empty;
		 private List<Param> _acceptedParams = new List<Param>();

		 protected Params()
		   {

		   }

		 public Params(string[] args, params Param[] acceptedParams)
		 {
			 _acceptedParams.AddRange(acceptedParams);
			 _values = GetParams(args);
		 }

		 public bool AllowFilename
		 {
			 get
			 {
				 return _allowFilename;
			 }

			 set
			 {
				 _allowFilename = value;
			 }
		 }

		 public Dictionary<string, string> GetParams(string[] args)
		 {
			 Dictionary<string, string> result = new Dictionary<string, string>();
			 StringBuilder errors = new StringBuilder();
			 foreach (string s in args)
			 {
				 // The match is not anchored: "/server:db1" gives param "server" and val "db1",
				 // while "/silent" gives an empty val.
				 Match m = Regex.Match(s, @"/(?<param>[a-zA-Z]+){1}((:|=)(?<val>.*){1})?");
				 if (m.Success)
				 {
					 // Lowercased so that duplicate detection and dictionary keys ignore case;
					 // Param.Equals already compares names case-insensitively.
					 string param = m.Groups["param"].Value.ToLower();
					 string val = m.Groups["val"].Value;
					 int iParam = _acceptedParams.IndexOf(new Param(param));
					 if (iParam == -1)
					 {
						 errors.AppendLine(string.Format("Unrecognized parameter '{0}'!", param));
						 continue;
					 }

					 if (result.ContainsKey(param))
					 {
						 errors.AppendLine(string.Format("Parameter '{0}' can apear only once!", param));
						 continue;
					 }

					 // A stand-alone flag must be exactly a slash plus its name: "/silent" is 7 =
					 // 6 + 1 characters and passes, while "/silent:x" fails. A valued parameter
					 // fails when its value is empty, as in "/server" or "/server:".
					 if ((_acceptedParams[iParam].StandAlone && s.Length > param.Length + 1) ||
						 (!_acceptedParams[iParam].StandAlone && val.Length == 0))
					 {
						 errors.AppendLine(string.Format("Syntax error on parameter '{0}'.", s));
						 continue;
					 }

					 result.Add(param, val);
				 }
				 else if (args.Length == 1 && _allowFilename)
				 {
					 _fileName = s;
				 }
				 else
				 {
					 errors.AppendLine(string.Format("Invalid parameter '{0}'!", s));
				 }
			 }
			 // Overwritten on every call, so only the errors from the last parse remain.
			 _errors = errors.ToString();
			 return result;
		 }

		 public string FileName
		 {
			 get
			 {
				 return _fileName;
			 }

			 set
			 {
				 _fileName = value;
			 }
		 }

		 public string Errors
		 {
			 get
			 {
				 return _errors;
			 }

			 set
			 {
				 _errors = value;
			 }
		 }

		 public bool HasValues
		 {
			 get
			 {
				 return _values != null && _values.Keys.Count > 0;
			 }
		 }

		 public List<Param> AcceptedParams
		 {
			 get
			 {
				 return _acceptedParams;
			 }

			 set
			 {
				 _acceptedParams = value;
			 }
		 }

		 public string GetValue(string key)
		 {
			 return GetValue(key, null);
		 }

		 /// <summary>
		 /// The dictionary uses the default case-sensitive comparer, so the key must be passed in
		 /// lowercase to match.
		 /// </summary>
		 public string GetValue(string key, string def)
		 {
			 if (_values.ContainsKey(key))
				 return _values[key];
			 else
				 return def;
		 }

		 public bool HasParam(string key)
		 {
			 return _values.ContainsKey(key);
		 }
    }
}
