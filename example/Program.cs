/*
 * Example program: starts the library the way a user does. It finds the readers through the
 * configured reader factories and CardReaderManager, waits for a card with a card request on the
 * CardReaderObserver, connects, and runs commands read from its command line or from a file
 * (-f FILE, one command per line). Each command calls what the library offers and prints the
 * result, or the error as the library reports it.
 */
using System;
using System.IO;
using System.Text;
using BasicCard;
using BasicCard.BasicCards;
using BasicCard.BasicCards.FileSys;
using BasicCard.BasicCards.Loader;
using BasicCard.Crypto.EC;
using BasicCard.Framework;
using BasicCard.ProcessorCards;
using BasicCard.Terminals;

namespace Example
{
    // The BasicCard commands are protected internal; a user's service exposes the ones it needs.
    public class ExampleService : AbstractBasicCardService
    {
        /// <summary>
        /// ExampleService holds no state of its own. Each method passes its arguments unchanged to
        /// one inherited command, so its results and exceptions are the base class's.
        /// </summary>
        public BasicCardString Echo(string text) { return CmdEcho(0, new BasicCardString(text)); }
        public BasicCardString ApplicationID() { return CmdGetApplicationID(0, 0); }
        public void LoadKey(int number, byte[] key) { SetKey(number, key); }
        public void LoadKey(string keyComponent, byte[] key) { SetKey(keyComponent, key); }
        public void LoadCustomerKey(byte[] key) { SetCustomerKey(key); }
        public void StartEncryption(int key, CryptAlgo algorithm) { CmdStartEncryption(key, algorithm); }
        public void StartProEncryption(int key, CryptAlgo algorithm) { CmdProEncryption(key, algorithm); }
        public void StartEncryption(string keyComponent, byte[] key, CryptAlgo algorithm) { SMEncryptionByName(keyComponent, key, algorithm); }
        public void StartKdpEncryption(CryptAlgo algorithm, byte[] termKdp) { CmdStartKdpEncryption(algorithm, termKdp, false); }
        public void EndEncryption() { CmdEndEncryption(); }
        public void AuthenticateCard(string keyComponent, CryptAlgo algorithm) { InternalAuthenticate(keyComponent, algorithm); }
        public void AuthenticateTerminal(string keyComponent, CryptAlgo algorithm) { ExternalAuthenticate(keyComponent, algorithm); }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // -f FILE runs each line of the file as a separate command. Any other command line is
            // joined into one command, so no arguments give one empty command, which is then
            // skipped.
            string[] commands = args.Length == 2 && args[0] == "-f" ? File.ReadAllLines(args[1])
                : new[] { string.Join(" ", args) };
            // Each reader is listed, with whether a card is in it, before the wait starts.
            foreach (ICardReader r in CardReaderManager.Readers)
                Console.WriteLine("reader: {0} (card: {1})", r.Name, r.Status.CardInReader);

            CardReaderObserver observer = CardReaderObserver.Instance;
            // The observer is started before the wait and stopped in the finally block, so it also
            // stops on the no-card return and on exceptions.
            observer.Start(false);
            try
            {
                // Waits up to 10 seconds for a card that ProcessorCardSelector accepts. A null
                // result means none came, and the program returns 1.
                ICardConnection conn = observer.WaitForCard(new ProcessorCardSelector(), TimeSpan.FromSeconds(10), false);
                if (conn == null)
                {
                    Console.WriteLine("no card");
                    return 1;
                }
                // using disposes the connection after the last command, before the observer is
                // stopped.
                using (conn)
                {
                    Console.WriteLine("card in {0}, ATR {1}", conn.CardReader.Name, Tools.HexString(conn.Atr.GetBytes()));
                    ExampleService service = new ExampleService();
                    // Init binds the service to the connection before BasicCardFileIO wraps the
                    // service.
                    service.Init(conn);
                    BasicCardFileIO io = new BasicCardFileIO(service);
                    foreach (string line in commands)
                    {
                        // Blank lines and lines starting with # are skipped.
                        if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                        Console.WriteLine("> " + line);
                        try
                        {
                            // The trimmed line is split at its first space into the command name
                            // and the rest. An exception from any command is printed, and the next
                            // line still runs.
                            Run(line.Trim().Split(new[] { ' ' }, 2), conn, service, io);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("error: " + e.Message);
                        }
                    }
                }
                return 0;
            }
            finally
            {
                observer.Stop();
            }
        }

        static byte[] Hex(string hex)
        {
            // A space is inserted after every two characters before HexBytes parses them, so
            // "0A0B" becomes "0A 0B ". An odd last character is left with no space after it.
            return Tools.HexBytes(System.Text.RegularExpressions.Regex.Replace(hex, "..", "$0 "));
        }

        static void Run(string[] cmd, ICardConnection conn, ExampleService service, BasicCardFileIO io)
        {
            string arg = cmd.Length > 1 ? cmd[1] : "";
            // The argument is split once more at its first space, so "f.txt hello world" gives
            // "f.txt" and "hello world". Commands that read two[1] throw when the second part is
            // missing, and Main prints that as an error.
            string[] two = arg.Split(new[] { ' ' }, 2);
            switch (cmd[0])
            {
                case "apdu":
                    // The cast to IProcessorCardConnection throws if the connection is of another
                    // kind; the hex text is passed to HexBytes as typed.
                    ResponseApdu rsp = ((IProcessorCardConnection)conn).DoCommandAndResponse(
                        new CommandApdu(Tools.HexBytes(arg)));
                    // SW1SW2 is printed as four hex digits.
                    Console.WriteLine("{0} SW {1:X4}", Tools.HexString(rsp.Data), rsp.SW1SW2);
                    break;
                case "appid":
                    Console.WriteLine(service.ApplicationID());
                    break;
                case "echo":
                    Console.WriteLine(service.Echo(arg));
                    break;
                case "mkdir":
                    io.MakeDirectory(arg);
                    break;
                case "rmdir":
                    io.RemoveDirectory(arg);
                    break;
                case "ls":
                    Console.WriteLine(string.Join(" ", new BasicCardDirectory(arg, null, io).ListNames()));
                    break;
                case "put":
                    // The file is opened for output, the rest of the line is written as ASCII and
                    // the file is closed. With no text, an empty array is written.
                    int f = io.OpenFile(two[0], BasicCardFileOpenMode.ModeOutput, 0);
                    io.FilePut(f, Encoding.ASCII.GetBytes(two.Length > 1 ? two[1] : ""));
                    io.CloseFile(f);
                    break;
                case "get":
                    int g = io.OpenFile(arg, BasicCardFileOpenMode.ModeInput, 0);
                    // The file's whole length is read in one FileGet and decoded as ASCII.
                    Console.WriteLine(Encoding.ASCII.GetString(io.FileGet(g, io.GetFileLength(g))));
                    io.CloseFile(g);
                    break;
                case "rm":
                    io.DeleteFile(arg);
                    break;
                case "load":
                    BasicCardLoadService loader = new BasicCardLoadService();
                    loader.Init(conn);
                    // Each download event's type is printed while the image loads.
                    loader.DownloadEvent += (s, e) => Console.WriteLine("  " + e.EventType);
                    // The image stream stays open for the whole download and is closed after it.
                    using (FileStream image = File.OpenRead(arg))
                        loader.DownloadImage(BasicCardLoadService.CardState.AsSpecifiedInFile, new BasicCardImage(image));
                    break;
                case "key":                                       // key N|COMPONENT HEX: the terminal's key
                    int number;
                    // A numeric first word selects a key by number; anything else is taken as a
                    // key component name.
                    if (int.TryParse(two[0], out number)) service.LoadKey(number, Hex(two[1]));
                    else service.LoadKey(two[0], Hex(two[1]));
                    break;
                case "keycomp":                                   // keycomp NAME HEX: a key component on the card
                    // Creates a key component named by the first word, with an empty byte array
                    // and the hex key, and prints what CreateComponent returns.
                    Console.WriteLine("component {0}", new BasicCard.BasicCards.Components.BasicCardComponentManager(service).CreateComponent(
                        BasicCard.BasicCards.Components.ComponentType.Key, new BasicCardString(two[0]), new byte[0], Hex(two[1])));
                    break;
                case "start":                                     // start ALGO N: professional start
                    // The algorithm name comes first and the key number second. Enum.Parse matches
                    // CryptAlgo names case-sensitively and throws on an unknown name.
                    service.StartProEncryption(int.Parse(two[1]), (CryptAlgo)Enum.Parse(typeof(CryptAlgo), two[0]));
                    break;
                case "end":
                    service.EndEncryption();
                    break;
                case "intauth":                                   // intauth COMPONENT ALGO: the card proves its key
                case "extauth":                                   // extauth COMPONENT ALGO: the terminal proves its key
                    // Both authentication commands share this parsing; only the call that follows
                    // differs.
                    CryptAlgo algo = (CryptAlgo)Enum.Parse(typeof(CryptAlgo), two[1]);
                    if (cmd[0] == "intauth") service.AuthenticateCard(two[0], algo);
                    else service.AuthenticateTerminal(two[0], algo);
                    Console.WriteLine("authenticated");
                    break;
                case "sign":
                    // Curve 1 is loaded on every call. The signature is checked at once against
                    // the public key derived from the same hex private key.
                    EC161 curve = EC161CurveData.LoadCurve(1);
                    byte[] key = Hex(two[0]);
                    byte[] data = Encoding.ASCII.GetBytes(two.Length > 1 ? two[1] : "");
                    byte[] sig = curve.HashAndSign(key, data);
                    Console.WriteLine("signature {0}, verified {1}", Tools.HexString(sig),
                        curve.HashAndVerify(curve.PublicKey(key), data, sig));
                    break;
                default:
                    // Any unknown command, including an empty name, prints this usage line.
                    Console.WriteLine("commands: apdu HEX | appid | echo TEXT | mkdir DIR | rmdir DIR | ls DIR | "
                        + "put FILE TEXT | get FILE | rm FILE | load IMAGE | sign KEYHEX TEXT | key N|COMPONENT HEX | "
                        + "keycomp NAME HEX | start ALGO N | end | intauth COMPONENT ALGO | extauth COMPONENT ALGO");
                    break;
            }
        }
    }
}
