using System.IO;
using QuateDex.LptPrt;
using QuateDex.Native;
using QuateDex.Serial;
using Xunit;

namespace Security.Tests
{
    // COM41 is /dev/ttyS40, one end of the pty pair stubs/start-hosts.sh makes with socat.
    public class PortTests
    {
        [Fact]
        public void SerialPortWritesAndReadsOnAPty()
        {
            SerialPort port = new SerialPort(41);
            Assert.Equal(SerialPortStatus.SPS_OK, port.Open());
            try
            {
                // A second Open is refused and leaves the open port working.
                Assert.Equal(SerialPortStatus.SPS_OPEN_PORT_ERROR, port.Open());
                Assert.Equal(SerialPortStatus.SPS_OK, port.Configure(9600, 8, SerialPortParity.NONE, SerialPortStopBits.ONE));
                using (FileStream peer = new FileStream("/tmp/ttyS40-peer", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream peerOut = new FileStream("/tmp/ttyS40-peer", FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    Assert.Equal(SerialPortStatus.SPS_OK, port.TransmitBytes(new byte[] { 1, 2, 3 }, 0, 3));
                    byte[] got = new byte[3];
                    for (int n = 0; n < 3; ) n += peer.Read(got, n, 3 - n);
                    Assert.Equal(new byte[] { 1, 2, 3 }, got);

                    peerOut.Write(new byte[] { 7, 8 }, 0, 2);
                    peerOut.Flush();
                    byte[] back = new byte[2];
                    Assert.Equal(SerialPortStatus.SPS_OK, port.WaitForBytes(back, 0, 2, 2000, 200));
                    Assert.Equal(new byte[] { 7, 8 }, back);
                    Assert.Equal(SerialPortStatus.SPS_TIMED_OUT, port.WaitForBytes(back, 0, 1, 100, 50));

                    // A short read counts the first byte waited for as well.
                    peerOut.Write(new byte[] { 9, 10 }, 0, 2);
                    peerOut.Flush();
                    byte[] some = new byte[3];
                    int count = 3;
                    Assert.Equal(SerialPortStatus.SPS_OK, port.WaitForUnknownBytes(some, 0, ref count, 2000, 200));
                    Assert.Equal(2, count);
                    Assert.Equal(new byte[] { 9, 10, 0 }, some);
                }
            }
            finally
            {
                port.Close();
            }
            Assert.Equal(SerialPortStatus.SPS_UNEXPECTED_ERROR, new SerialPort(99).Open());
        }

        [Fact]
        public void LptPortOpenReachesTheOperatingSystem()
        {
            // No parallel port here: the OS refuses the device name, and its reason is reported.
            WinSysException e = Assert.ThrowsAny<WinSysException>(() => new LptPort(1, true));
            Assert.Contains("No such file or directory", e.Message);
        }
    }
}
