/*
 * Reports whether the code runs on the Compact Framework, as WinSys determines.
 */
namespace QuateDex.Util {

using System;
using QuateDex.Native;

[CLSCompliant(true)]
public class SysInfo {

    private SysInfo() {
    }

    public static bool IsCompactFramework {
        get { return WinSys.IsCompactFramework; }
    }
}

}
