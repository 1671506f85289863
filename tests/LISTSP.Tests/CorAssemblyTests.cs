/*
 * Checks CorAssembly against real assemblies: the program assembly, the System.Reflection.Metadata
 * library and this test assembly, plus a text file that must fail to load. The TypeForwardedTo
 * attribute below gives this test assembly its one exported type.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: TypeForwardedTo(typeof(LISTSP.WtsMemoryAlloc))]

namespace LISTSP.Tests
{
	public class CorAssemblyTests
	{
		[Fact]
		public void ListsWhatTheProgramItselfDeclares()
		{
			var assembly = new CorAssembly(typeof(CorAssembly).Assembly.Location);
			// Single also fails the test if this method appears twice or not at all among the
			// P/Invokes.
			var wtsEnumerate = assembly.PInvokes.Single(p => p.MethodName == "WTSEnumerateProcesses");
			Assert.Equal("LISTSP.USR", wtsEnumerate.TypeName);
			Assert.Equal("wtsapi32.dll", wtsEnumerate.ImportDLL);
			Assert.Equal("WTSEnumerateProcesses", wtsEnumerate.ImportName);
			Assert.Contains("7DAC8207-D3AE-4c75-9B67-92801A497D44", assembly.Strings);
			Assert.Contains("mscorlib", assembly.References);
			Assert.Contains(assembly.ImportedTypes, t => t.TypeName == "System.Object" && t.AssemblyName == "mscorlib, Version=4.0.0.0");
			Assert.Contains("wtsapi32.dll", assembly.Modules);
			Assert.Contains("advapi32.dll", assembly.Modules);
		}

		[Fact]
		public void ImportedTypeVersionReadsMajorMinorBuildRevision()
		{
			var assembly = new CorAssembly(typeof(System.Reflection.Metadata.MetadataReader).Assembly.Location);
			// The test expects the System.Memory reference with all four version parts in
			// major.minor.build.revision order.
			Assert.Contains(assembly.ImportedTypes, t => t.AssemblyName == "System.Memory, Version=4.0.1.2");
		}

		[Fact]
		public void ListsResourcesAndExportedTypes()
		{
			var assembly = new CorAssembly(typeof(CorAssemblyTests).Assembly.Location);
			// Assert.Equal compares whole sequences, so any extra resource or exported type fails
			// the test.
			Assert.Equal(new[] { "CorAssemblyTests.cs" }, assembly.Resources);
			Assert.Equal(new[] { "LISTSP.WtsMemoryAlloc" }, assembly.ExportedTypes);
		}

		[Fact]
		public void ListIsEmptyWhereMetadataHasNoEntries()
		{
			// The program assembly forwards no types and declares no files or resources, so each
			// list must come back empty.
			var assembly = new CorAssembly(typeof(CorAssembly).Assembly.Location);
			Assert.Empty(assembly.ExportedTypes);
			Assert.Empty(assembly.Files);
			Assert.Empty(assembly.Resources);
		}

		[Fact]
		public void PathThatIsNoAssemblyThrows()
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path, "no assembly");
				// ThrowsAny accepts any exception type, so the test does not fix which exception a
				// failed load raises.
				Assert.ThrowsAny<Exception>(() => new CorAssembly(path));
			}
			finally
			{
				// GetTempFileName creates the file, so it is deleted in finally even when the
				// assertion fails.
				File.Delete(path);
			}
		}
	}
}
