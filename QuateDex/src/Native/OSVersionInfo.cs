/*
 * Exposes operating-system version data as read-only properties over a WinSys.OsVersionInfo value
 * captured at construction, and PubSys offers it through a static property.
 */
using System;

namespace QuateDex.Native{

	public class OSVersionInfo{
		// field
		private WinSys.OsVersionInfo info;

		// constructor
		internal OSVersionInfo(WinSys.OsVersionInfo sysinfo){
			this.info = sysinfo;
		}

		// property
		public int MajorVersion{
			get{
				return info.dwMajorVersion;
			}
		}//MajorVersion

		public int MinorVersion{
			get{
				return info.dwMinorVersion;
			}
		}//MinorVersion

		public int BuildNumber{
			get{
				return info.dwBuildNumber;
			}
		}//BuildNumber

		public int Platform{
			get{
				return info.dwPlatformId;
			}
		}//Platform

		public string CSDVersion{
			get{
				return info.szCSDVersion;
			}
		}//CSDVersion

		// method
		public override string ToString(){
			return info.ToString();
		} //ToString
	}//OSVersionInfo


	public class PubSys{
		// constructor
		private PubSys(){}

		// properties
		/**
			* @since Version 0.6
			*/
		public static OSVersionInfo VersionInfo{
			get{
				// Each read queries WinSys again and wraps the result in a new object, so nothing
				// is cached between reads.
				return new OSVersionInfo( WinSys.Instance.GetVersionExX() );
			}
		}//VersionInfo
	}//PubSys
}//namespace
