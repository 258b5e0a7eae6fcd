/*
 * Base Packager holds input and output names with empty Package and Unpackage hooks; FilePackager
 * overrides Unpackage to copy an embedded resource of the entry assembly, named by InputFile, to
 * the path in OutputFile.
 */
using System;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Reflection;

namespace Green.DbTools
{
	/// <summary>
	/// General packager, will copy files to a temp folder
	/// </summary>
	public class Packager
	{
		// members
		protected string _inFile = String.Empty;
		protected string _outFile = String.Empty;

		public virtual void Package()
		{
		}

		public virtual void Unpackage()
		{
		}

		/// <summary>
		/// Output file
		/// </summary>
		public string OutputFile
		{
			get { return _outFile; }
			set { _outFile = value; }
		}

		/// <summary>
		/// Input file
		/// </summary>
		public string InputFile
		{
			get { return _inFile; }
			set { _inFile = value; }
		}
	}

	public class FilePackager : Packager
	{
		private void Package()
		{
		}

		public override void Unpackage()
		{
			Assembly thisExe = Assembly.GetEntryAssembly();

			// InputFile must be a manifest resource name of the executable; an unknown name gives
			// a null stream and the Length read below throws.
			Stream zipFile = thisExe.GetManifestResourceStream(_inFile);
			FileStream outStream = File.Create(_outFile);

			// Buffer is the resource size capped at 32767 bytes. Example: a 100000-byte resource
			// is copied in reads of 32767, 32767, 32767 and 1699; an empty one gets a zero-length
			// buffer and writes nothing.
			int len = (zipFile.Length < 32767) ? (int)zipFile.Length : 32767;
			byte[] buff = new byte[len];

			int zlen = zipFile.Read(buff, 0, buff.Length);

			// Read returns 0 only at end of stream, which ends the loop.
			while (zlen > 0)
			{
				outStream.Write(buff, 0, zlen);
				zlen = zipFile.Read(buff, 0, buff.Length);
			}

			outStream.Flush();
			outStream.Close();
			zipFile.Close();
		}
	}
}
