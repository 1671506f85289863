using System;

namespace LISTSP
{
	/// <summary>
	/// Owns the buffer that WTSEnumerateProcesses returned and releases it through WTSFreeMemory.
	/// </summary>
	public class WtsMemoryAlloc : IDisposable
	{
		private IntPtr mMemory;
		public IntPtr Memory { get { return mMemory; } }

		public static WtsMemoryAlloc FromPointer(IntPtr memory)
		{
			return new WtsMemoryAlloc { mMemory = memory };
		}

		public void Dispose()
		{
			if (mMemory != IntPtr.Zero)
			{
				USR.WTSFreeMemory(mMemory);
				mMemory = IntPtr.Zero;
			}
		}
	}
}
