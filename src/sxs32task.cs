/*
 * Wraps a command-line tool as an MSBuild task. The task settings are stored as nullable values so
 * that unset options add no switch. Before the run, the task validates the settings and builds an
 * argument string from them in a fixed order. The tool itself is found through the search path
 * first and through fixed registry values second. The trace level also decides how important the
 * tool's standard output is in the build log.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using Microsoft.Win32;

namespace sxs32msbuild
{
	/// <summary>
	/// Each tri-state integer property maps to a nullable bool field through pget and pset. A null
	/// field means the caller never set the option, so its switch is left off the command line.
	/// </summary>
	public class sxs32task : ToolTask
	{
		/// <summary>
		/// Null means "not given". This is kept apart from false, which emits an explicit ":0"
		/// switch.
		/// </summary>
		protected bool? _AutoFix = null;
		protected bool? _CopyNotMove = null;
		protected bool? _TraceEnable = null;
		protected bool? _MultipleTlbInSameTag = null;
		protected bool? _UseGenericProcessorInRef = null;
		protected bool? _UpdatePrivateAssemblyRef = null;
		protected bool? _QuietMode = null;
		protected bool? _BuildWithNoClr = null;

		protected bool? _CompressIntoMSI = null;

		/// <summary>
		/// Set directly by the uint properties, so once assigned these fields can only be cleared
		/// by writing to the field.
		/// </summary>
		protected uint? _FileSearchOrder = null;
		protected uint? _TraceLevel = null;
		protected uint? _EmbedClrManifestAs = null;

		/// <summary>
		/// The buffer length passed is the StringBuilder capacity, so a return value at or above it
		/// signals truncation rather than a path.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern uint SearchPath(
							string lpPath,    // search path
							string lpFileName,         // file name
							string lpExtension,         // file extension
							int nBufferLength,          // size of file path buffer
							[MarshalAs(UnmanagedType.LPTStr)]
								StringBuilder lpBuffer, // file path buffer
							out IntPtr lpFilePart       // address of file name in path
							);

		protected override string ToolName
		{
			get
			{
				if (Debug) Log.LogMessage ( ">>> ToolName.get" );
				return "sxs32cmd.exe";
			}
		}

		/// <summary>
		/// Tries the process search path first, then each registry entry in list order. The first
		/// non-blank value wins, and the bare tool name is returned when nothing is found.
		/// </summary>
		protected override string GenerateFullPathToTool()
		{
			if (Debug) Log.LogMessage ( ">>> GenerateFullPathToTool" );
			var toolname = "sxs32cmd.exe";

			StringBuilder fpath = new StringBuilder ( 260 );
			IntPtr ptr;

			// SearchPath returns 0 when the file is not found. It returns the size it needs when
			// the path does not fit in the buffer and writes nothing, so that is no hit either.
			uint length = SearchPath ( null, toolname, null, fpath.Capacity, fpath, out ptr );

			if (0 < length && length < fpath.Capacity) {
				return fpath.ToString ();
			} else {
				List<string> keys = new List<string> {
					@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\sxs32cmd.exe|",
					@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\sxs32cmd.exe|Path",
					@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\sxs32cmd.exe|",
					@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\sxs32cmd.exe|Path",
					@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\CC57B97FF88E80D4FA56D8A451BD199F|B540D6ECD9291C1419E4BBC7FCFDB07F",
				};

				foreach (var key in keys) {
					// A text after '|' names the registry value to read. An empty name after '|'
					// reads the key's default value.
					string[] kv = key.Split ( '|' );
					if (1 == kv.Length || 2 == kv.Length) {
						// GetValue returns null when the key is missing and the "" default when
						// only the value is missing; the test below rejects both.
						var v = Microsoft.Win32.Registry.GetValue ( kv[0], ( 1 < kv.Length ? kv[1] : "" ), "" );
						if (null != v && !string.IsNullOrWhiteSpace ( v.ToString () )) {
							string path = v.ToString ();
							// Surrounding quotes are stripped because App Paths values are often
							// stored quoted.
							path = path.Trim ().Trim ( '"' );
							// A value may hold the full executable path or only its folder. For
							// example, "C:\Tools" becomes "C:\Tools\sxs32cmd.exe", while
							// "C:\Tools\SXS32CMD.EXE" is returned as is, since the comparison
							// ignores case.
							if (path.ToLower ().EndsWith ( toolname.ToLower () )) {
								return path;
							} else {
								return Path.Combine ( path, toolname );
							}
						}
					}
				}

			}

			return toolname;
		}

		protected override bool ValidateParameters()
		{
			if (Debug) Log.LogMessage ( ">>> ValidateParameters" );
			if (Debug) Log.LogMessage ( ">>> Current folder: {0}", Directory.GetCurrentDirectory () );
			if (string.IsNullOrWhiteSpace ( ProjectFile )) {
				Log.LogError ( "sxs32cmd: Missing project file parameter." );
				return false;
			}
			// Both sides are lowercased and padded with commas, so only whole entries match. "X64"
			// passes, "x6" fails, and "amd64,x64" would match the joined list without the extra
			// comma test.
			if (!string.IsNullOrWhiteSpace ( ProcessorArchitecture )) {
				string list = @",x86,win32,amd64,x64,AnyCPU,*,";
				if (!list.ToLower ().Contains ( "," + ProcessorArchitecture.ToLower () + "," ) || ProcessorArchitecture.Contains ( ',' )) {
					Log.LogError ( string.Format ( "sxs32cmd: Invalid value '{0}' of 'ProcessorArchitecture'. Valid values are: {1}.", ProcessorArchitecture, list.Trim ( ',' ) ) );
					return false;
				}
			}
			// An unset order skips the check. 3 and above fail.
			if (null != _FileSearchOrder && 2 < _FileSearchOrder) {
				Log.LogError ( string.Format ( "sxs32cmd: Invalid value '{0}' of 'FileSearchOrder'. Valid values are: 0,1,2.", _FileSearchOrder.Value ) );
				return false;
			}
			return true;
		}

		protected override string GenerateCommandLineCommands()
		{
			if (Debug) Log.LogMessage ( ">>> GenerateCommandLineCommands" );
			if (Debug) DumpAllSettings ( Log );

			// Runs the validation again here, so that a null return stops the tool before an
			// invalid command line is built.
			if (!ValidateParameters ())
				return null;

			StringBuilder CommandLine = new StringBuilder ();
			// The project file is always the first argument. The other switches follow in a fixed
			// order and are left out when unset or blank.
			CommandLine.AppendFormat ( " \"{0}\"", ProjectFile );
			if (!string.IsNullOrWhiteSpace ( LogFilePath ))
				CommandLine.AppendFormat ( " /t:\"{0}\"", LogFilePath );

			if (null != _AutoFix)
				CommandLine.Append ( _AutoFix.Value ? " /a:1" : " /a:0" );

			if (null != _UseGenericProcessorInRef)
				CommandLine.Append ( _UseGenericProcessorInRef.Value ? " /v:1" : " /v:0" );

			if (null != _UpdatePrivateAssemblyRef)
				CommandLine.Append ( _UpdatePrivateAssemblyRef.Value ? " /u:1" : " /u:0" );

			if (null != _EmbedClrManifestAs)
				CommandLine.AppendFormat ( " /n:{0}", _EmbedClrManifestAs.Value );

			if (null != _FileSearchOrder)
				CommandLine.AppendFormat ( " /y:{0}", _FileSearchOrder.Value );

			if (null != _CompressIntoMSI)
				CommandLine.Append ( _CompressIntoMSI.Value ? " /m:0" : " /m:1" );

			if (!string.IsNullOrWhiteSpace ( ManifestFragmentPath ))
				CommandLine.AppendFormat ( " /f:\"{0}\"", ManifestFragmentPath.TrimEnd ( '\\' ) );

			if (!string.IsNullOrWhiteSpace ( AssemblyVersionFromFile ))
				CommandLine.AppendFormat ( " /g:\"{0}\"", AssemblyVersionFromFile );

			if (!string.IsNullOrWhiteSpace ( ManifestSearchRootFolder ))
				CommandLine.AppendFormat ( " /r:\"{0}\"", ManifestSearchRootFolder.TrimEnd ( '\\' ) );

			if (!string.IsNullOrWhiteSpace ( DestinationFolder ))
				CommandLine.AppendFormat ( " /d:\"{0}\"", DestinationFolder.TrimEnd ( '\\' ) );

			if (null != _TraceEnable)
				CommandLine.Append ( _TraceEnable.Value ? " /z:1" : " /z:0" );

			if (null != _TraceLevel)
				CommandLine.AppendFormat ( " /l:{0}", _TraceLevel.Value );

			if (null != _QuietMode)
				CommandLine.Append ( _QuietMode.Value ? " /q:1" : " /q:0" );

			if (null != _CopyNotMove)
				CommandLine.Append ( _CopyNotMove.Value ? " /c:1" : " /c:0" );

			if (!string.IsNullOrWhiteSpace ( ProcessorArchitecture ))
				CommandLine.AppendFormat ( " /w:{0}", ProcessorArchitecture );

			if (null != _MultipleTlbInSameTag)
				CommandLine.Append ( _MultipleTlbInSameTag.Value ? " /e:0" : " /e:1" );

			if (null != _BuildWithNoClr)
				CommandLine.Append ( _BuildWithNoClr.Value ? " /x:1" : " /x:0" );

			// Appended raw and last, with no quoting or validation.
			if (!string.IsNullOrWhiteSpace ( AdditionalOptions ))
				CommandLine.AppendFormat ( " {0}", AdditionalOptions );

			return CommandLine.ToString ();
		}

		/// <summary>
		/// Anything the tool writes to standard error is logged at high importance, whatever the
		/// trace level.
		/// </summary>
		protected override MessageImportance StandardErrorLoggingImportance
		{
			get
			{
				return MessageImportance.High;
			}
		}

		protected override MessageImportance StandardOutputLoggingImportance
		{
			get
			{
				// Maps the trace level to log importance. Unset gives Normal, 0–3 give Low, 4–5
				// give Normal, and 6 or more give High.
				if (null == _TraceLevel)
					return MessageImportance.Normal;
				else if (_TraceLevel < 4)
					return MessageImportance.Low;
				else if (_TraceLevel < 6)
					return MessageImportance.Normal;
				else
					return MessageImportance.High;
			}
		}

		public string ProjectFile { get; set; }
		public string LogFilePath { get; set; }
		/// <summary>
		/// Integer face of a tri-state flag: -1 reads as unset, 0 as off, 1 as on. Setting any
		/// negative value clears it, and any positive value turns it on.
		/// </summary>
		public int AutoFix { get { return pget ( _AutoFix ); } set { _AutoFix = pset ( value ); } }
		public int UseGenericProcessorInRef { get { return pget ( _UseGenericProcessorInRef ); } set { _UseGenericProcessorInRef = pset ( value ); } }
		public int UpdatePrivateAssemblyRef { get { return pget ( _UpdatePrivateAssemblyRef ); } set { _UpdatePrivateAssemblyRef = pset ( value ); } }
		public uint EmbedClrManifestAs { get { return null != _EmbedClrManifestAs ? _EmbedClrManifestAs.Value : 0; } set { _EmbedClrManifestAs = value; } }
		public int CompressIntoMSI { get { return pget ( _CompressIntoMSI ); } set { _CompressIntoMSI = pset ( value ); } }
		public uint FileSearchOrder { get { return null != _FileSearchOrder ? _FileSearchOrder.Value : 0; } set { _FileSearchOrder = value; } }
		public string ManifestFragmentPath { get; set; }
		public string AssemblyVersionFromFile { get; set; }
		public string ManifestSearchRootFolder { get; set; }
		public string DestinationFolder { get; set; }
		public int TraceEnable { get { return pget ( _TraceEnable ); } set { _TraceEnable = pset ( value ); } }
		/// <summary>
		/// Reports 2 while unset, but the output importance treats unset as Normal, not the Low
		/// that 2 would give.
		/// </summary>
		public uint TraceLevel { get { return null != _TraceLevel ? _TraceLevel.Value : 2; } set { _TraceLevel = value; } }
		public int QuietMode { get { return pget ( _QuietMode ); } set { _QuietMode = pset ( value ); } }
		public int CopyNotMove { get { return pget ( _CopyNotMove ); } set { _CopyNotMove = pset ( value ); } }
		public string ProcessorArchitecture { get; set; }
		public int MultipleTlbInSameTag { get { return pget ( _MultipleTlbInSameTag ); } set { _MultipleTlbInSameTag = pset ( value ); } }
		public int BuildWithNoClr { get { return pget ( _BuildWithNoClr ); } set { _BuildWithNoClr = pset ( value ); } }
		public string AdditionalOptions { get; set; }
		public bool Debug { get; set; }

		/// <summary>
		/// Logs the backing fields rather than the public properties, so unset options appear blank
		/// instead of as -1 or 0.
		/// </summary>
		private void DumpAllSettings ( TaskLoggingHelper Log )
		{
			Log.LogMessage ( "ProjectFile                = {0}", ProjectFile );
			Log.LogMessage ( "LogFilePath                = {0}", LogFilePath );
			Log.LogMessage ( "AutoFix                    = {0}", _AutoFix );
			Log.LogMessage ( "UseGenericProcessorInRef   = {0}", _UseGenericProcessorInRef );
			Log.LogMessage ( "UpdatePrivateAssemblyRef   = {0}", _UpdatePrivateAssemblyRef );
			Log.LogMessage ( "EmbedClrManifestAs         = {0}", _EmbedClrManifestAs );
			Log.LogMessage ( "FileSearchOrder            = {0}", _FileSearchOrder );
			Log.LogMessage ( "CompressIntoMSI            = {0}", _CompressIntoMSI );
			Log.LogMessage ( "ManifestFragmentPath       = {0}", ManifestFragmentPath );
			Log.LogMessage ( "AssemblyVersionFromFile    = {0}", AssemblyVersionFromFile );
			Log.LogMessage ( "ManifestSearchRootFolder   = {0}", ManifestSearchRootFolder );
			Log.LogMessage ( "DestinationFolder          = {0}", DestinationFolder );
			Log.LogMessage ( "TraceEnable                = {0}", _TraceEnable );
			Log.LogMessage ( "TraceLevel                 = {0}", _TraceLevel );
			Log.LogMessage ( "QuietMode                  = {0}", _QuietMode );
			Log.LogMessage ( "CopyNotMove                = {0}", _CopyNotMove );
			Log.LogMessage ( "ProcessorArchitecture      = {0}", ProcessorArchitecture );
			Log.LogMessage ( "MultipleTlbInSameTag       = {0}", _MultipleTlbInSameTag );
			Log.LogMessage ( "BuildWithNoClr             = {0}", _BuildWithNoClr );
			Log.LogMessage ( "AdditionalOptions          = {0}", AdditionalOptions );
		}

		/// <summary>
		/// Turns the nullable flag into the integer the properties expose: null gives -1, false
		/// gives 0 and true gives 1.
		/// </summary>
		protected int pget ( bool? val )
		{
			if (null == val) return -1;
			if (false == val) return 0;
			return 1;
		}

		/// <summary>
		/// Turns a property value back into a flag. For example, -1 gives null, 0 gives false, and
		/// 5 gives true.
		/// </summary>
		protected bool? pset ( int val )
		{
			if (0 <= val)
				return 0 != val;
			return null;
		}
	}
}
