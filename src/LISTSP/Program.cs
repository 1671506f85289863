/*
 * Prints, for each assembly path given, the metadata lists CorAssembly collects, each under its
 * own heading. With no arguments it instead prints one line per running process: its id, its
 * qualified owner name and its string SID. The exit code is 1 if any path fails to load, otherwise
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LISTSP
{
	/// <summary>
	/// With paths, lists what each assembly declares; with none, lists the running processes and
	/// their owners.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				USR.WtsEnumProcessesFastData processes = USR.TSEnumProcessesFast();
				// Disposing processes.Memory at the end of the block releases the enumeration
				// buffer through WTSFreeMemory, after every row has been printed.
				using (processes.Memory)
				{
					// PIDs and SIDs are read as parallel arrays, so index i names the same process
					// in both.
					for (int i = 0; i < processes.PIDs.Length; i++)
					{
						Console.WriteLine("{0}\t{1}\t{2}", processes.PIDs[i], USR.GetAccountName(processes.SIDs[i], true), USR.GetAccountStringSID(processes.SIDs[i]));
					}
				}
				return 0;
			}
			int exitCode = 0;
			foreach (string path in args)
			{
				CorAssembly assembly;
				try
				{
					assembly = new CorAssembly(path);
				}
				catch (Exception e)
				{
					// A path that fails to load is reported on stderr and skipped, so the
					// remaining paths are still listed while the run ends with exit code 1.
					Console.Error.WriteLine("{0}: {1}", path, e.Message);
					exitCode = 1;
					continue;
				}
				Console.WriteLine(path);
				Print("Modules", assembly.Modules);
				Print("Strings", assembly.Strings);
				Print("ImportedTypes", assembly.ImportedTypes.Select(t => t.TypeName + "\t" + t.AssemblyName));
				Print("ExportedTypes", assembly.ExportedTypes);
				Print("References", assembly.References);
				Print("Files", assembly.Files);
				Print("Resources", assembly.Resources);
				Print("PInvokes", assembly.PInvokes.Select(p => string.Join("\t", p.TypeName, p.MethodName, p.ImportDLL, p.ImportName, p.Flags)));
			}
			return exitCode;
		}

		/// <summary>
		/// The heading is printed even when items is empty, so an empty list shows as a bare
		/// heading; each item goes on its own tab-indented line.
		/// </summary>
		private static void Print(string heading, IEnumerable<string> items)
		{
			Console.WriteLine(heading + ":");
			foreach (string item in items)
			{
				Console.WriteLine("\t" + item);
			}
		}
	}
}
