/*
 * Builds the names of the objects both processes share, so a reader and a simulator on the same
 * COM port open the same pipe and events. Names are keyed by COM port, except the IFD request
 * names, which are keyed by a process id.
 */
using System;

namespace BasicCard.Terminals.VirtRdr
{
    static class SysNames
    {
        public static string MakeIFDRequestName(Boolean RunRequest, long IFDProcessID)
        {
            return String.Format("QuateDex IFD {0} Request {1}",
                RunRequest ? "Run" : "Pause",
                IFDProcessID);
        }
        /// <summary>
        /// Example: RunRequest true and port 3 give a name ending in "ICC Run Request COM3".
        /// </summary>
        public static String MakeICCRequestName(Boolean RunRequest, int ComPort)
        {
            return String.Format("QuateDex ICC {0} Request COM{1}",
                RunRequest ? "Run" : "Pause",
                ComPort);
        }

        /// <summary>
        /// Example: port 3 gives a pipe name ending in "IPC on COM3".
        /// </summary>
        public static String MakeIPCName(int ComPort)
        {
            string name = String.Format("QuateDex IFD/ICC IPC on COM{0}",
                ComPort);
            // On Unix a pipe name is a file name, which cannot hold a '/'.
            return Environment.OSVersion.Platform == PlatformID.Unix ? name.Replace('/', '-') : name;
        }

        public static String MakeICCAvailableName(int ComPort)
        {
            return String.Format("QuateDex ICC Card Available on COM{0}",
                ComPort);
        }
    }
}
