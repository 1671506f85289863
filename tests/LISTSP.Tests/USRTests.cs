/*
 * Finds this test's own process in the enumeration and checks that its owner resolves to the
 * current user, both with and without the domain, and to a Unix-style SID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LISTSP.Tests
{
	public class USRTests
	{
		[Fact]
		public void ListsOwnProcessWithItsOwner()
		{
			// The second tab-separated field of the Uid line is the real user id; for example,
			// "Uid:\t1000\t..." gives "1000".
			string uid = File.ReadAllLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t')[1];
			USR.WtsEnumProcessesFastData processes = USR.TSEnumProcessesFast();
			using (processes.Memory)
			{
				int index = Array.IndexOf(processes.PIDs, Process.GetCurrentProcess().Id);
				Assert.True(index >= 0);
				int sid = processes.SIDs[index];
				Assert.Equal(Environment.UserName, USR.GetAccountName(sid, false));
				Assert.Equal(@"Unix User\" + Environment.UserName, USR.GetAccountName(sid, true));
				Assert.Equal("S-1-22-1-" + uid, USR.GetAccountStringSID(sid));
			}
			// Dispose zeroes the stored pointer, so a second Dispose frees nothing.
			Assert.Equal(IntPtr.Zero, processes.Memory.Memory);
		}
	}
}
