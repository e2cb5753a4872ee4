/*
 * Computes the local boot time once, as now minus the kernel32 millisecond uptime count.
 */
using System;

namespace MelveNix.src.Utils
{
	public static class WindowsUtils
	{
		[System.Runtime.InteropServices.DllImport("kernel32")]
		public extern static Int64 GetTickCount64();

		public readonly static DateTime _systemStartTime = DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64());
	}
}
