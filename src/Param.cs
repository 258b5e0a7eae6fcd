/*
 * Describes one accepted command-line switch: its name, and whether it is a bare flag with no
 * value. Equality compares names only and ignores case, which List.IndexOf in Params relies on.
 */
using System;

namespace Green.DbTools
{
    public class Param
	 {
		 string _name;
		 bool _standAlone;

		 public Param(string name)
			 : this(name, false)
		 {

		 }

		 public Param(string name, bool standAlone)
		 {
			 _name = name;
			 _standAlone = standAlone;
		 }

		 public string Name
		 {
			 get
			 {
				 return _name;
			 }

			 set
			 {
				 _name = value;
			 }
		 }

		 public bool StandAlone
		 {
			 get
			 {
				 return _standAlone;
			 }

			 set
			 {
				 _standAlone = value;
			 }
		 }

		 /// <summary>
		 /// StandAlone is ignored, so new Param("server") matches an accepted entry whatever its
		 /// flag setting.
		 /// </summary>
		 public override bool Equals(object obj)
		 {
			 if (obj == null)
				 return false;

			 Param pParam = obj as Param;
			 if (pParam == null)
				 return false;

			 return String.Compare(Name, pParam.Name, true) == 0;
		 }
    }
}
