/*
 * Reports whether the code runs on the compact framework, as WinSys determines it.
 */
using System;

using QuateDex.Native;

namespace QuateDex.Util {
	/// <summary>
	/// System Properties
	/// </summary>
	[CLSCompliant(true)]
	public class SysInfo {
		private SysInfo() {
		}

		public static bool IsCompactFramework {
			get { 
				return WinSys.IsCompactFramework;
			}
		}
	}
}
