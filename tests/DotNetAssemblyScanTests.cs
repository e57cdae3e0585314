/*
 * Tests the scanner end to end by compiling small C# assemblies into fresh temp folders with
 * CodeDom, running the scanner executable under mono on each, and checking the XML file it writes.
 * Compile builds the inputs, Run starts the process and requires exit code zero, and Scan runs the
 * scanner and then loads the output document, so each test reads elements by name from its root.
 * Every test makes new folders, so tests share no files; only the scanner path is shared. Where a
 * dependency's file is placed decides whether the scanner can load the scanned assembly.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.CSharp;
using Xunit;

namespace com.ibm.dotnet.patterns
{
	/**
	 * <p>Runs the built DotNetAssemblyScan.exe under mono, as its users do, on assemblies
	 * compiled here in a temp folder.</p>
	 */
	public class DotNetAssemblyScanTests
	{
		/// <summary>
		/// The scanner is started as a separate mono process from this path instead of being called
		/// in process, so the tests exercise the built executable.
		/// </summary>
		private static string SCANNER = typeof(DotNetAssemblyScan).Assembly.Location;
		
		private const string BASE_SOURCE = "namespace Dep { public class BaseThing { } }";
		
		/// <summary>
		/// Widget derives from the dependency's class, so reading Widget's base type needs the
		/// dependency file to be found.
		/// </summary>
		private const string WIDGET_SOURCE = "public class Widget : Dep.BaseThing { }";
		
		private static string NewFolder()
		{
			// The "N" format gives 32 hex digits without hyphens, so each call gets a distinct
			// folder; folders are left in place afterwards.
			string folder = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
		
		private static string Compile(string outputPath, string source, params string[] references)
		{
			// References are assembly file paths. GenerateExecutable keeps its default of false,
			// so even a path ending in .exe receives a library.
			CompilerParameters parameters = new CompilerParameters(references, outputPath);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
			// On failure, the compiler's output lines are joined into the assertion message so the
			// error shows in the test result.
			Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Output.Cast<string>()));
			return outputPath;
		}
		
		private static string Run(string scanner, params string[] arguments)
		{
			// Each argument is wrapped in double quotes so that temp paths containing spaces stay
			// single arguments.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + scanner + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process process = Process.Start(start))
			{
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// redirected pipe.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Usage output and failed scans must still exit with zero; errors show up only on
				// stdout or inside the XML.
				Assert.Equal(0, process.ExitCode);
				return output;
			}
		}
		
		private static XmlElement Scan(string scanner, string assembly)
		{
			// The output file goes into its own new folder, never beside the scanned assembly.
			string outFile = Path.Combine(NewFolder(), "out.xml");
			Run(scanner, assembly, outFile);
			XmlDocument document = new XmlDocument();
			document.Load(outFile);
			return document.DocumentElement;
		}
		
		[Fact]
		public void ScanWritesPublicClassesMethodsAndParameters()
		{
			string folder = NewFolder();
			string dep = Compile(Path.Combine(folder, "Dep.dll"), BASE_SOURCE);
			string lib = Compile(Path.Combine(folder, "Lib.dll"),
				"[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")]\n" +
				"namespace Sample {\n" +
				"  public class Widget : Dep.BaseThing {\n" +
				"    [System.Obsolete] [System.STAThread]\n" +
				"    public decimal? Compute(int a, ref string b, out int c, int? d, ref int? e, int f = 5) { c = 0; return null; }\n" +
				"    public System.Collections.Generic.KeyValuePair<int, string>? Pair(System.Collections.Generic.KeyValuePair<int, string>? p) { return p; }\n" +
				"  }\n" +
				"  public interface IThing { }\n" +
				"  public struct Point { }\n" +
				"  public enum Kind { One }\n" +
				"  internal class Hidden { }\n" +
				"}", dep);
			
			XmlElement root = Scan(SCANNER, lib);
			
			// The indexer returns the first child element with that name, or null when there is
			// none.
			Assert.Null(root["exception"]);
			Assert.Equal("Lib", root["assemblyInfo"]["name"].InnerText);
			Assert.Equal("1.2.3.4", root["assemblyInfo"]["version"].InnerText);
			Assert.Equal("neutral", root["assemblyInfo"]["culture"].InnerText);
			// Lib is not signed, so it has no public key token.
			Assert.Equal(string.Empty, root["assemblyInfo"]["publicKeyToken"].InnerText);
			// The interface, struct, enum and internal class must all be absent, leaving Widget as
			// the only entry.
			Assert.Equal(new[] { "Widget" }, root["classes"].ChildNodes.Cast<XmlElement>().Select(c => c["name"].InnerText));
			XmlElement widget = root["classes"]["class"];
			Assert.Equal("BaseThing", widget["baseType"].InnerText);
			
			XmlElement method = widget["methods"].ChildNodes.Cast<XmlElement>().Single(m => m["name"].InnerText == "Compute");
			// The scanner joins attributes with '|' in no fixed order, so they are sorted before
			// comparing.
			Assert.Equal(new[] { "[System.ObsoleteAttribute()]", "[System.STAThreadAttribute()]" }, method["attributes"].InnerText.Split('|').OrderBy(a => a));
			// A decimal? return is reported as nullable, with the underlying type as its base
			// type.
			Assert.Equal("true", method["nullable"].InnerText);
			Assert.Equal("System.Decimal", method["baseType"].InnerText);
			
			// name input output reference optional position nullable baseType
			string[] expected = {
				"a true false false false 0 false System.Int32",
				"b false false true false 1 false System.String",
				"c false true false false 2 false System.Int32",
				"d true false false false 3 true System.Int32",
				"e false false true false 4 true System.Int32",
				"f true false false true 5 false System.Int32",
			};
			string[] fields = { "name", "input", "output", "reference", "optional", "position", "nullable", "baseType" };
			// Each row joins the eight fields in the order above. For example, ref int? e gives
			// input false, reference true, position 4, nullable true and base System.Int32.
			Assert.Equal(expected, method["parameters"].ChildNodes.Cast<XmlElement>().Select(p => string.Join(" ", fields.Select(f => p[f].InnerText))));
			
			// The base type of a nullable ends at the bracket that closes its own type argument.
			string pair = "System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]";
			method = widget["methods"].ChildNodes.Cast<XmlElement>().Single(m => m["name"].InnerText == "Pair");
			Assert.Equal(pair, method["baseType"].InnerText);
			// The same base type is checked for the return value and for the parameter.
			Assert.Equal(pair, method["parameters"]["parameter"]["baseType"].InnerText);
		}
		
		[Fact]
		public void FewerThanTwoArgumentsPrintsUsageAndWritesNoFile()
		{
			string outFile = Path.Combine(NewFolder(), "out.xml");
			
			// Only one argument is passed, so the scanner has no output path to write.
			string output = Run(SCANNER, outFile);
			
			Assert.Equal("DotNetAssemblyScan.exe <AssemblyFileName> <OutputFileName>", output.Trim());
			Assert.False(File.Exists(outFile));
		}
		
		[Fact]
		public void FailedScanWritesExceptionElement()
		{
			string folder = NewFolder();
			string notAssembly = Path.Combine(folder, "NotAssembly.dll");
			// Text with a .dll name makes loading fail, which must yield a non-empty exception
			// element.
			File.WriteAllText(notAssembly, "not an assembly");
			
			XmlElement root = Scan(SCANNER, notAssembly);
			Assert.NotEmpty(root["exception"].InnerText);
			
			// The dependency is compiled elsewhere, so it stands nowhere the scanner looks.
			string dep = Compile(Path.Combine(NewFolder(), "Dep.dll"), BASE_SOURCE);
			string lib = Compile(Path.Combine(folder, "Lib.dll"), WIDGET_SOURCE, dep);
			
			root = Scan(SCANNER, lib);
			// Only the loader-exceptions branch ends each message with a new line.
			string text = root["exception"].InnerText;
			// Requiring more than the line break alone rules out a message that is only a newline.
			Assert.True(text.Length > Environment.NewLine.Length && text.EndsWith(Environment.NewLine), text);
		}
		
		[Fact]
		public void DependenciesAreFoundWhereTheResolveHandlerLooks()
		{
			// A dependency beside the scanned assembly only as .exe.
			string folder = NewFolder();
			string dep = Compile(Path.Combine(folder, "Dep.exe"), BASE_SOURCE);
			string lib = Compile(Path.Combine(folder, "Lib.dll"), WIDGET_SOURCE, dep);
			// Lib refers to the assembly named Dep, so a clean scan shows that an .exe file beside
			// the scanned assembly is tried.
			Assert.Null(Scan(SCANNER, lib)["exception"]);
			
			// The broker plug-in beside a copy of the scanner, not beside the scanned assembly.
			string scannerFolder = NewFolder();
			string scanner = Path.Combine(scannerFolder, "DotNetAssemblyScan.exe");
			// Copying lets the plug-in sit beside a scanner without touching the build output
			// folder.
			File.Copy(SCANNER, scanner);
			// The output file name becomes the assembly name, so Lib references an assembly with
			// the plug-in's name.
			string plugin = Compile(Path.Combine(scannerFolder, "IBM.Broker.Plugin.dll"), BASE_SOURCE);
			lib = Compile(Path.Combine(NewFolder(), "Lib.dll"), WIDGET_SOURCE, plugin);
			XmlElement root = Scan(scanner, lib);
			Assert.Null(root["exception"]);
			Assert.Equal("BaseThing", root["classes"]["class"]["baseType"].InnerText);
			
			// The plug-in only beside the scanned assembly is not found.
			folder = NewFolder();
			File.Copy(plugin, Path.Combine(folder, "IBM.Broker.Plugin.dll"));
			lib = Compile(Path.Combine(folder, "Lib.dll"), WIDGET_SOURCE, plugin);
			// Only the copied scanner's folder holds the plug-in, so the built scanner cannot load
			// Lib's dependency.
			Assert.NotNull(Scan(SCANNER, lib)["exception"]);
		}
	}
}
