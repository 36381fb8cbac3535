/*
 * Stand-in for the card simulator at the other end of DebugPipeReader's pipe (not part of the
 * library). It creates the shared "card available" event and the named pipe the virtual reader on
 * COMn opens, and answers the reader's messages: the connect handshake, a reset with the card's
 * ATR, PTS requests and T=1 blocks (chained in both directions), power down. The card behind it is
 * the stand-in card stubs/basiccard_vicc.py, which connects to this simulator's TCP port with vpcd's
 * socket protocol (2-byte length, then a control byte or an APDU). It runs in the reader's process, since Mono
 * keeps named events within one process.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public sealed class VirtualReaderSimulator : IDisposable
    {
        const byte ResetCard = 0x04, Command = 0x05, Connected = 0x07, Response = 0x09, PowerDown = 0x0E;
        readonly EventWaitHandle cardAvailable;
        readonly string pipeName;
        readonly TcpListener listener;
        NetworkStream card;
        const int Ifsd = 32;                                // the terminal's, which it never changes
        byte[] atr, lastBlock, command = new byte[0], rest; // chained command so far, answer still to send
        int cardNS;
        volatile bool stopped;

        public VirtualReaderSimulator(int comPort, int cardPort)
        {
            cardAvailable = new EventWaitHandle(false, EventResetMode.ManualReset,
                string.Format("QuateDex ICC Card Available on COM{0}", comPort));
            pipeName = string.Format("QuateDex IFD-ICC IPC on COM{0}", comPort);
            listener = new TcpListener(IPAddress.Loopback, cardPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            cardAvailable.Reset();
            listener.Stop();
            if (card != null) card.Close();                 // the stand-in card then connects anew
        }

        void Run()
        {
            try { Serve(); } catch (Exception) { }          // ends when disposed
        }

        void Serve()
        {
            card = listener.AcceptTcpClient().GetStream();
            ToCard(new byte[] { 1 });                       // power on
            atr = ToCard(new byte[] { 4 });                 // ATR
            cardAvailable.Set();
            while (!stopped)
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    pipe.WaitForConnection();
                    try { while (Serve(pipe)) { } } catch (IOException) { }
                }
        }

        byte[] ToCard(byte[] msg)
        {
            card.Write(new[] { (byte)(msg.Length >> 8), (byte)msg.Length }, 0, 2);
            card.Write(msg, 0, msg.Length);
            if (msg.Length == 1 && msg[0] != 4) return null;
            byte[] len = Read(card, 2);
            return Read(card, len[0] << 8 | len[1]);
        }

        static byte[] Read(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new IOException("closed");
                got += r;
            }
            return b;
        }

        // One message: 4-byte little-endian length, then type, flags, 16-bit data length, 32-bit mode, data.
        bool Serve(Stream pipe)
        {
            byte[] len = Read(pipe, 4);
            byte[] msg = Read(pipe, BitConverter.ToInt32(len, 0));
            byte[] data = new byte[msg[2] | msg[3] << 8];
            Array.Copy(msg, 8, data, 0, data.Length);
            switch (msg[0])
            {
                case Connected:                              // handshake: versions 7.28, needs reader 7.20
                    byte[] pid = BitConverter.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id);
                    Reply(pipe, Connected, new byte[] { 7, 28, 7, 20, pid[0], pid[1], pid[2], pid[3] });
                    return true;
                case ResetCard:
                    cardNS = 0;
                    command = new byte[0];
                    rest = null;
                    Reply(pipe, Response, atr);
                    return true;
                case Command:
                    Reply(pipe, Response, data[0] == 0xFF ? data : Block(data));
                    return true;
                case PowerDown:
                    return false;
            }
            return true;
        }

        // T=1: I-blocks carry the APDU for the card, each chained one acknowledged by an R-block
        // asking for the next; an answer longer than IFSD goes out in chained I-blocks, the next one
        // when the terminal's R-block asks for it. An S-block request is answered, another R-block
        // repeats the last block.
        byte[] Block(byte[] b)
        {
            byte[] inf = new byte[b[2]];
            Array.Copy(b, 3, inf, 0, inf.Length);
            if ((b[1] & 0xC0) == 0x80)
                return rest != null && (b[1] >> 4 & 1) == cardNS ? NextPart() : lastBlock;
            if ((b[1] & 0x80) != 0) return Send((byte)(b[1] | 0x20), inf);
            byte[] all = new byte[command.Length + inf.Length];
            command.CopyTo(all, 0);
            inf.CopyTo(all, command.Length);
            command = all;
            if ((b[1] & 0x20) != 0) return Send((byte)(0x90 ^ (b[1] >> 2 & 0x10)), new byte[0]);
            rest = ToCard(command);
            command = new byte[0];
            return NextPart();
        }

        byte[] NextPart()
        {
            byte[] inf = new byte[Math.Min(rest.Length, Ifsd)], left = new byte[rest.Length - inf.Length];
            Array.Copy(rest, inf, inf.Length);
            Array.Copy(rest, inf.Length, left, 0, left.Length);
            rest = left.Length > 0 ? left : null;
            byte pcb = (byte)(cardNS << 6 | (rest != null ? 0x20 : 0));
            cardNS ^= 1;
            return Send(pcb, inf);
        }

        byte[] Send(byte pcb, byte[] inf)
        {
            lastBlock = new byte[inf.Length + 4];
            lastBlock[1] = pcb;
            lastBlock[2] = (byte)inf.Length;
            inf.CopyTo(lastBlock, 3);
            for (int i = 0; i < lastBlock.Length - 1; i++) lastBlock[lastBlock.Length - 1] ^= lastBlock[i];
            return lastBlock;
        }

        static void Reply(Stream pipe, byte type, byte[] data)
        {
            byte[] m = new byte[12 + data.Length];
            BitConverter.GetBytes(8 + data.Length).CopyTo(m, 0);
            m[4] = type;
            m[6] = (byte)data.Length;
            m[7] = (byte)(data.Length >> 8);
            data.CopyTo(m, 12);
            pipe.Write(m, 0, m.Length);
            pipe.Flush();
        }
    }
}
