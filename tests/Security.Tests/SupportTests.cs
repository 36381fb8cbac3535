/*
 * Exercises the library's helper classes without a card: the big-endian ByteBuffer, status-word
 * splitting and naming, level filtering in the shared logger and in Trace, and reading settings
 * from XML and from the library's shipped properties file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BasicCard;
using BasicCard.Logging;
using Xunit;

namespace Security.Tests
{
    public class SupportTests
    {
        [Fact]
        public void ByteBufferIsBigEndianAndGrows()
        {
            ByteBuffer buf = new ByteBuffer();
            // Length 6 makes room for the short and the int written at fixed offsets, and Append
            // then grows the buffer to 8 bytes. -2 is written as FF FE, most significant byte
            // first.
            buf.Length = 6;
            buf.SetShort(0, -2);
            buf.SetInt(2, 0x01020304);
            buf.Append(new byte[] { 5, 6 });
            Assert.Equal(new byte[] { 0xFF, 0xFE, 1, 2, 3, 4, 5, 6 }, buf.GetData());
            Assert.Equal(-2, buf.GetShort(0));
            Assert.Equal(0x01020304, buf.GetInt(2));
            Assert.Equal(0, buf.CompareTo(new byte[] { 0xFF, 0xFE, 1, 2, 3, 4, 5, 6 }));
        }

        [Fact]
        public void StatusWordsSplitJoinAndName()
        {
            // A status word is SW1 in the high byte plus SW2. So swCardTimedOut is 0x679A, and
            // 0x6A with 0x83 gives 0x6A83.
            Assert.Equal(StatusWord.swCommandOK, CommsException.GetSW1SW2(0x90, 0x00));
            Assert.Equal(0x67, CommsException.GetSW1(StatusWord.swCardTimedOut));
            Assert.Equal(0x9A, CommsException.GetSW2(StatusWord.swCardTimedOut));
            Assert.Equal("swCardTimedOut", CommsException.GetErrorName(StatusWord.swCardTimedOut));
            CommsException e = new CommsException(0x6A, 0x83);
            Assert.Equal(0x6A83, (int)e.SW1SW2);
        }

        [Fact]
        public void LoggerDeliversMessagesAtTheChosenLevel()
        {
            List<string> seen = new List<string>();
            using (LogEventProvider provider = new LogEventProvider(null))
            {
                // The provider's Warning level governs the shared logger. The Info message is
                // dropped, and the Severe one is formatted and delivered as its level and text
                // joined by a space.
                provider.LogLevel = BasicCardLogLevel.Warning;
                provider.LogEvent += (s, e) => seen.Add(e.Level + " " + e.Message);
                Assert.True(BasicCardLogger.Instance.LogThisLevel(BasicCardLogLevel.Warning));
                BasicCardLogger.Instance.Log(BasicCardLogLevel.Info, "info {0}", 1);
                BasicCardLogger.Instance.Log(BasicCardLogLevel.Severe, "severe {0}", 2);
            }
            Assert.Equal(new[] { "Severe severe 2" }, seen);
        }

        [Fact]
        public void PropertiesLoadFromXmlAndFallBackToDefaults()
        {
            QuateDex.Util.Properties p = new QuateDex.Util.Properties();
            // Each element under the root becomes a key, with its text as the value, kept as
            // written including the semicolon. A missing key yields the given default.
            p.Load(new MemoryStream(Encoding.UTF8.GetBytes("<Properties><SerialPort>7;x</SerialPort></Properties>")));
            Assert.Equal("7;x", p.GetProperty("SerialPort"));
            Assert.Equal("d", p.GetProperty("LogFile", "d"));
        }

        // The library's settings come from basiccard.properties next to BasicCard.dll.
        [Fact]
        public void LibrarySettingsComeFromTheShippedFile()
        {
            BasicCard.Properties settings = BasicCard.Properties.Instance;
            Assert.EndsWith("basiccard.properties", settings.PropertyFile);
            Assert.Contains("BasicCard.Terminals.VirtRdr.VirtualReaderFactory", settings.ReaderFactories);
            Assert.Equal(5000, settings.SerialReaderTimeout);                   // absent key: default
        }

        [Fact]
        public void TraceWritesOnlyFromItsLevelUp()
        {
            QuateDex.Util.Trace trace = new QuateDex.Util.Trace();
            MemoryStream output = new MemoryStream();
            trace.Stream = output;
            // With level 3, the message at level 2 is dropped, and the one at level 5 is formatted
            // and written to the stream.
            trace.TraceLevel = 3;
            trace.DoTrace(2, "dropped");
            trace.DoTrace(5, "kept {0}", 5);
            string text = Encoding.UTF8.GetString(output.ToArray());
            Assert.Contains("kept 5", text);
            Assert.DoesNotContain("dropped", text);
        }
    }
}
