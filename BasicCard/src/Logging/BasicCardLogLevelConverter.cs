/*
 * Maps numeric log levels onto syslog levels by thresholds. For example, 950 gives LOG_WARNING,
 * 600 gives LOG_NOTICE, and 599 or any negative value gives LOG_DEBUG.
 */
using System;
using QuateDex.Mono;

namespace BasicCard.Logging
{
    internal static class BasicCardLogLevelConverter {

        public static QuateDex.Mono.MonoNativeMapper.SyslogLevel LogLevelConverter(Int32 l) {
            if (l >= 1000)
                return MonoNativeMapper.SyslogLevel.LOG_ERR;
            else if (l >= 900)
                return MonoNativeMapper.SyslogLevel.LOG_WARNING;
            else if (l >= 600)
                return MonoNativeMapper.SyslogLevel.LOG_NOTICE;
            else
                return MonoNativeMapper.SyslogLevel.LOG_DEBUG;
        }
    }
}
