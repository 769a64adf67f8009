/*
 * Tests the built MSBuild task end to end: each test writes a one-target project into its own
 * temporary folder, runs xbuild on it in a child process, and checks the captured log and exit
 * code. Build sets PATH, LD_PRELOAD and MONO_REGISTRY_PATH so that the tool can come from the
 * stubs folder, and registry reads come from files that Register writes under this instance's
 * registry folder. ToolLines picks out the arguments the tool echoed. xUnit creates a new instance
 * for every test, so the constructor and Dispose bracket each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace sxs32msbuild.Tests
{
	/// <summary>
	/// Runs the built task as its users do: xbuild loads it with UsingTask from a small project
	/// file, with the stand-ins of stubs/ on PATH and preloaded.
	/// </summary>
	public class sxs32taskTests : IDisposable
	{
		/// <summary>
		/// Key under LocalMachine whose Path value the task may search; written with slashes
		/// because Register joins it into a directory path.
		/// </summary>
		const string AppPaths = "software/microsoft/windows/currentversion/app paths/sxs32cmd.exe";
		/// <summary>
		/// Computed once for the whole run.
		/// </summary>
		static readonly string Stubs = FindStubs ();
		/// <summary>
		/// A new GUID per instance keeps each test's files apart; "N" gives 32 hex digits with no
		/// hyphens.
		/// </summary>
		readonly string folder = Path.Combine ( Path.GetTempPath (), "sxs32test-" + Guid.NewGuid ().ToString ( "N" ) );
		readonly string registry;

		public sxs32taskTests ()
		{
			registry = Path.Combine ( folder, "registry" );
			Directory.CreateDirectory ( registry );
			// An empty project file, so tests passing ProjectFile="p.sxs" name an existing file.
			File.WriteAllText ( Path.Combine ( folder, "p.sxs" ), "" );
		}

		public void Dispose ()
		{
			// Recursive, so the project, log and registry files a test left are removed too.
			Directory.Delete ( folder, true );
		}

		static string FindStubs ()
		{
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test output folder; if no stubs folder exists up to the root,
			// GetDirectoryName returns null and Path.Combine throws, so the static initializer
			// fails every test.
			while (!Directory.Exists ( Path.Combine ( dir, "stubs" ) ))
				dir = Path.GetDirectoryName ( dir );
			return Path.Combine ( dir, "stubs" );
		}

		/// <summary>
		/// attributes is pasted verbatim into the task element, so its values must already be
		/// quoted and XML-escaped; verbosity is xbuild's /v level ("n" normal, "m" minimal); a null
		/// path puts stubs first, then /usr/bin and /bin.
		/// </summary>
		int Build ( string attributes, string verbosity, out string log, string path = null )
		{
			var proj = Path.Combine ( folder, "test.proj" );
			// UsingTask loads the task assembly from beside the test assembly.
			File.WriteAllText ( proj, "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">"
				+ "<UsingTask TaskName=\"sxs32msbuild.sxs32task\" AssemblyFile=\"" + Path.Combine ( AppDomain.CurrentDomain.BaseDirectory, "sxs32msbuild.dll" ) + "\" />"
				+ "<Target Name=\"Build\"><sxs32task " + attributes + " /></Target></Project>" );
			var start = new ProcessStartInfo ( "/usr/bin/xbuild", "/nologo /v:" + verbosity + " test.proj" ) {
				WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true,
			};
			// Passing a path without stubs forces the task to look the tool up in the registry.
			start.EnvironmentVariables["PATH"] = path ?? Stubs + ":/usr/bin:/bin";
			// Child processes inherit this, so the tool xbuild starts gets the library too.
			start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine ( Stubs, "kernel32.so" );
			// Mono's registry emulation reads keys from this folder, which Register fills.
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			using (var xbuild = Process.Start ( start )) {
				// Reading all output before WaitForExit avoids a deadlock once xbuild fills the
				// pipe.
				log = xbuild.StandardOutput.ReadToEnd ();
				xbuild.WaitForExit ();
				return xbuild.ExitCode;
			}
		}

		// The lines that the stand-in tool printed: one a received argument.
		static string[] ToolLines ( string log )
		{
			// Everything after the "execution started with arguments" line up to "Done building"
			// is kept; a log without that line gives an empty array.
			return log.Split ( '\n' ).Select ( l => l.Trim () )
				.SkipWhile ( l => !l.Contains ( "execution started with arguments" ) ).Skip ( 1 )
				.TakeWhile ( l => !l.StartsWith ( "Done building" ) ).ToArray ();
		}

		void Register ( string key, string name, string value )
		{
			// One folder per key with a values.xml file; each call overwrites that file, so only
			// the last value per key remains.
			var dir = Path.Combine ( registry, "LocalMachine", key );
			Directory.CreateDirectory ( dir );
			new XElement ( "values", new XElement ( "value", new XAttribute ( "name", name ), new XAttribute ( "type", "string" ), value ) )
				.Save ( Path.Combine ( dir, "values.xml" ) );
		}

		[Fact]
		public void CommandLineHoldsTheSwitchesInOrderAndTheToolRuns ()
		{
			File.WriteAllText ( Path.Combine ( folder, "my project.sxs" ), "" );
			// xbuild turns a plain backslash into a slash here, so root%5C gives the task a trailing backslash.
			string log;
			// Spaces stay inside one argument ("my project.sxs", "out dir"); AdditionalOptions
			// splits into "/k:7" and "extra"; the expected switch order differs from the attribute
			// order, and some values are not passed verbatim.
			Assert.Equal ( 0, Build ( "ProjectFile=\"my project.sxs\" LogFilePath=\"log.txt\" AutoFix=\"1\" UseGenericProcessorInRef=\"0\""
				+ " UpdatePrivateAssemblyRef=\"-1\" EmbedClrManifestAs=\"2\" FileSearchOrder=\"1\" CompressIntoMSI=\"1\" ManifestFragmentPath=\"frag\""
				+ " AssemblyVersionFromFile=\"a.dll\" ManifestSearchRootFolder=\"root%5C\" DestinationFolder=\"out dir\" TraceEnable=\"1\" TraceLevel=\"5\""
				+ " QuietMode=\"0\" ProcessorArchitecture=\"AnyCPU\" MultipleTlbInSameTag=\"0\" BuildWithNoClr=\"5\" AdditionalOptions=\"/k:7 extra\"", "n", out log ) );
			Assert.Equal ( new[] { "my project.sxs", "/t:log.txt", "/a:1", "/v:0", "/n:2", "/y:1", "/m:0", "/f:frag", "/g:a.dll", "/r:root",
				"/d:out dir", "/z:1", "/l:5", "/q:0", "/w:AnyCPU", "/e:1", "/x:1", "/k:7", "extra" }, ToolLines ( log ) );
		}

		[Theory]
		[InlineData ( "", "sxs32cmd: Missing project file parameter." )]
		[InlineData ( "ProjectFile=\"p.sxs\" ProcessorArchitecture=\"amd64,x64\"", "sxs32cmd: Invalid value 'amd64,x64' of 'ProcessorArchitecture'. Valid values are: x86,win32,amd64,x64,AnyCPU,*." )]
		[InlineData ( "ProjectFile=\"p.sxs\" ProcessorArchitecture=\"arm\"", "sxs32cmd: Invalid value 'arm' of 'ProcessorArchitecture'." )]
		[InlineData ( "ProjectFile=\"p.sxs\" FileSearchOrder=\"3\"", "sxs32cmd: Invalid value '3' of 'FileSearchOrder'. Valid values are: 0,1,2." )]
		public void BadParametersFailTheBuildWithTheTasksMessage ( string attributes, string message )
		{
			// xbuild's ToolTask skips a task whose ValidateParameters fails and counts its error,
			// but its exit code stays 0, so the log is what tells.
			string log;
			Build ( attributes, "n", out log );
			Assert.Contains ( "error : " + message, log );
			// No start line proves the tool never ran.
			Assert.DoesNotContain ( "execution started", log );
		}

		[Theory]
		[InlineData ( "path" )]
		[InlineData ( "app paths" )]
		[InlineData ( "installer" )]
		[InlineData ( "nowhere" )]
		public void TheToolIsFoundOnPathThenInTheRegistry ( string where )
		{
			if ("app paths" == where)
				Register ( AppPaths, "Path", "\"" + Stubs + "\"" );
			if ("installer" == where)
				Register ( "software/microsoft/windows/currentversion/installer/userdata/s-1-5-18/components/cc57b97ff88e80d4fa56d8a451bd199f",
					"B540D6ECD9291C1419E4BBC7FCFDB07F", Path.Combine ( Stubs, "sxs32cmd.exe" ) );
			string log;
			// Every case except "path" drops stubs from PATH, so the tool can come only from the
			// registry value just written; "nowhere" writes none.
			int exit = Build ( "ProjectFile=\"p.sxs\"", "n", out log, "path" == where ? null : "/usr/bin:/bin" );
			if ("nowhere" == where) {
				Assert.NotEqual ( 0, exit );
				Assert.Contains ( "error : Tool executable 'sxs32cmd.exe' could not be found", log );
			} else {
				Assert.Equal ( 0, exit );
				Assert.Contains ( "Tool " + Path.Combine ( Stubs, "sxs32cmd.exe" ) + " execution started", log );
			}
		}

		[Fact]
		public void AToolOnAPathLongerThanTheBufferFallsBackToTheRegistry ()
		{
			// A 250-character folder name makes the tool's full path too long for the task's
			// search buffer, so it must use the App Paths entry instead.
			var longFolder = Path.Combine ( folder, new string ( 'd', 250 ) );
			Directory.CreateDirectory ( longFolder );
			File.Copy ( Path.Combine ( Stubs, "sxs32cmd.exe" ), Path.Combine ( longFolder, "sxs32cmd.exe" ) );
			Register ( AppPaths, "Path", "\"" + Stubs + "\"" );
			string log;
			Assert.Equal ( 0, Build ( "ProjectFile=\"p.sxs\"", "n", out log, longFolder + ":/usr/bin:/bin" ) );
			Assert.Contains ( "Tool " + Path.Combine ( Stubs, "sxs32cmd.exe" ) + " execution started", log );
		}

		[Fact]
		public void StandardOutputFollowsTraceLevel ()
		{
			string log;
			Assert.Equal ( 0, Build ( "ProjectFile=\"p.sxs\" TraceLevel=\"1\"", "n", out log ) );
			// At trace level 1 the tool's tab-indented output is hidden even at normal verbosity;
			// at 6 it shows even at minimal.
			Assert.DoesNotContain ( "\t/l:1", log );
			Assert.Equal ( 0, Build ( "ProjectFile=\"p.sxs\" TraceLevel=\"6\"", "m", out log ) );
			Assert.Contains ( "\t/l:6", log );
		}

		[Fact]
		public void AToolThatFailsFailsTheBuildAndItsStandardErrorShows ()
		{
			string log;
			// missing.sxs does not exist, so the tool fails and its standard error line reaches
			// the log.
			Assert.NotEqual ( 0, Build ( "ProjectFile=\"missing.sxs\"", "m", out log ) );
			Assert.Contains ( "\tsxs32cmd: project file not found: missing.sxs", log );
		}

		[Fact]
		public void DebugLogsTheStepsAndTheSettings ()
		{
			string log;
			Assert.Equal ( 0, Build ( "ProjectFile=\"p.sxs\" QuietMode=\"1\" Debug=\"true\"", "n", out log ) );
			Assert.Contains ( ">>> GenerateFullPathToTool", log );
			Assert.Contains ( ">>> ValidateParameters", log );
			Assert.Contains ( ">>> GenerateCommandLineCommands", log );
			Assert.Contains ( "QuietMode                  = True", log );
			// An unset AutoFix prints an empty value; the multiline regex allows an optional
			// carriage return before the line end.
			Assert.Matches ( "(?m)^\\s*AutoFix                    = \\r?$", log );
		}
	}
}
