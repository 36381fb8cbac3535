/*
 * Drives card commands through a service subclass against the card reached through
 * PcscReaderTests.StandInReader(), checking the results and the status words that failures carry.
 * Each test connects, calls Init on a fresh EchoService, then works either through the service or
 * through helpers built on it: the component manager, file I/O and directory objects, and the
 * selector. The card keeps its state between tests, so each test deletes what it creates and ends
 * any load sequence or secure transport it starts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BasicCard;
using BasicCard.BasicCards;
using BasicCard.BasicCards.Components;
using BasicCard.BasicCards.FileSys;
using BasicCard.Terminals;
using Xunit;

namespace Security.Tests
{
    // A user's service: the BasicCard commands are protected internal, so a subclass exposes them.
    public class EchoService : AbstractBasicCardService
    {
        /// <summary>
        /// Each wrapper hands its arguments to the protected command unchanged; a card error comes
        /// back as a CommsException whose SW1SW2 the tests check.
        /// </summary>
        public BasicCardString Echo(byte increment, BasicCardString s) { return CmdEcho(increment, s); }
        public BasicCardString ApplicationID(int index) { return CmdGetApplicationID(index, 0); }
        public void WriteEeprom(int address, byte[] data) { CmdWriteEeprom(address, data); }
        public byte[] ReadEeprom(int address, int length) { return CmdReadEeprom(address, length); }
        public byte[] ReadEeprom24(int address, int length) { return CmdReadEeprom24(address, length); }
        public int[] FreeMemory() { return CmdGetFreeMemory(); }
        public void AssignNad(byte nad) { CmdAssignNad(nad); }
        public void LoadSequence(LoadSequencePhase phase) { CmdLoadSequence(phase); }
        /// <summary>
        /// The algorithm is fixed to EAX with AES-128; the tests pass the id that CreateComponent
        /// returned for a 16-byte key.
        /// </summary>
        public void StartSecureTransport(int keyCID, byte[] nonce) { CmdSecureTransportStartSession(keyCID, CryptAlgo.EaxAes128, nonce); }
        public void EndSecureTransport() { CmdSecureTransportEndSession(); }
        public void GrantPrivilege(int privilegeCID, string file) { CmdGrantPrivilege(privilegeCID, new BasicCardString(file)); }
        public int[] ReadRightsList(int start, int count, string file) { return CmdReadRightsList(start, count, new BasicCardString(file)); }
        public void AuthenticateFile(int keyCID, byte[] signature) { CmdAuthenticateFile(keyCID, signature); }
    }

    // A user's selector: takes the card and picks an application file for the service.
    public class ApplicationFileSelector : AbstractBasicCardService.AbstractBasicCardSelector
    {
        readonly string file;
        /// <summary>
        /// The path is kept for AcceptThisCard, which runs later, when WantThisCard checks a
        /// reader.
        /// </summary>
        public ApplicationFileSelector(AbstractBasicCardService service, string file) : base(service) { this.file = file; CheckCustom = true; }
        /// <summary>
        /// Always returns true, so WantThisCard succeeds even for a file the card lacks; the test
        /// for that case gets its error later, from Init.
        /// </summary>
        protected override bool AcceptThisCard(AbstractBasicCardService card) { SelectApplication(card, new BasicCardString(file)); return true; }
    }

    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these never interleave commands on
    /// the shared card.
    /// </summary>
    [Collection("card")]
    public class BasicCardServiceTests
    {
        [Fact]
        public void CommandsAndResponsesThroughTheService()
        {
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                EchoService service = new EchoService();
                service.Init(conn);
                // With increment 1, "ABC" comes back as "BCD", one up per character.
                BasicCardString echoed = service.Echo(1, new BasicCardString("ABC"));
                Assert.Equal("BCD", echoed.ToString());
                // Index 0 yields the card's ID; index 1 fails, and its status word is read off the
                // exception.
                Assert.Equal(new BasicCardString("STANDIN", "us-ascii"), service.ApplicationID(0));
                CommsException e = Assert.ThrowsAny<CommsException>(() => service.ApplicationID(1));
                Assert.Equal(0x6A83, (int)e.SW1SW2);
            }
        }

        [Fact]
        public void ComponentManagerCreatesFindsAndDeletes()
        {
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                EchoService service = new EchoService();
                service.Init(conn);
                BasicCardComponentManager manager = new BasicCardComponentManager(service);
                BasicCardString name = new BasicCardString("\\Keys\\K1");
                // The third argument comes back from ReadAttr and the fourth from ReadData; the
                // returned id is what FindComponent, ComponentName and the other calls take.
                int cid = manager.CreateComponent(ComponentType.Key, name, new byte[] { 0x10 }, new byte[] { 1, 2, 3 });
                Assert.Equal(cid, manager.FindComponent(ComponentType.Key, name));
                Assert.Equal(name, manager.ComponentName(cid));
                // WriteData replaces the data: ReadData then returns { 9 } alone, not the three
                // bytes given at creation.
                manager.WriteData(cid, new byte[] { 9 });
                Assert.Equal(new byte[] { 9 }, manager.ReadData(cid));
                Assert.Equal(new byte[] { 0x10 }, manager.ReadAttr(cid));
                manager.DeleteComponent(cid);
                // Once deleted, the name is no longer found and FindComponent reports
                // swComponentNotFound.
                CommsException e = Assert.ThrowsAny<CommsException>(() => manager.FindComponent(ComponentType.Key, name));
                Assert.Equal(StatusWord.swComponentNotFound, e.SW1SW2);
                Flag flag = new Flag(new BasicCardString("\\F1"), manager);
                flag.Attributes = new FlagAttributes(0, FlagAttributeValue.Permanent);
                flag.State = true;
                flag.Create();                                                  // created invalidated: no data
                // ReadData reloads the flag from the card, overwriting the true that was set
                // locally before Create.
                flag.ReadData();
                Assert.False(flag.State);
                flag.Delete();
            }
        }

        [Fact]
        public void FileSystemDirectoriesFilesAndStreams()
        {
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                EchoService service = new EchoService();
                service.Init(conn);
                BasicCardFileIO io = new BasicCardFileIO(service);
                BasicCardDirectory root = BasicCardDirectory.RootDirectory(io);
                BasicCardDirectory dir = root.GetSubDirectory("DATA");
                // The directory must be empty again before the Remove at the end of the test.
                dir.Create();
                BasicCardBinaryFile file = dir.GetBinaryFile("LOG.BIN");
                // Written in one open and closed, then read back in a second open with other
                // flags; the four bytes return in order.
                file.Open(false, true, false, false);
                file.Stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
                file.Close();
                file.Open(true, false, true, false);
                byte[] back = new byte[4];
                Assert.Equal(4, file.Stream.Read(back, 0, 4));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, back);
                file.Close();
                Assert.Equal(new[] { "LOG.BIN" }, dir.ListNames());
                Assert.True(dir.IsDirectory);
                Assert.True(file.IsFile);
                file.Rename("OLD.BIN");
                Assert.Equal(new[] { "OLD.BIN" }, dir.ListNames());
                // A new directory object built from the bare path lists the same rename, so the
                // listing comes from the card rather than from dir.
                Assert.Equal(new[] { "OLD.BIN" }, new BasicCardDirectory("\\DATA", null, io).ListNames());

                // Removing a directory that still holds a file fails with feDirNotEmpty, which is
                // why file.Remove comes before dir.Remove below.
                BasicCardFileIOException notEmpty = Assert.Throws<BasicCardFileIOException>(() => dir.Remove());
                Assert.Equal(BasicCardFileError.feDirNotEmpty, notEmpty.ErrorCode);
                BasicCardFileIOException missing = Assert.Throws<BasicCardFileIOException>(
                    () => io.OpenFile("\\NONE", BasicCardFileOpenMode.ModeInput, 0));
                Assert.Equal(BasicCardFileError.feFileNotFound, missing.ErrorCode);
                file.Remove();
                dir.Remove();
                // The root is expected empty, so this holds only if no other test left a file or
                // directory behind.
                Assert.Empty(root.ListNames());
            }
        }

        /// <summary>
        /// Writes a whole file in one go: OpenFile returns the number that FilePut and CloseFile
        /// take.
        /// </summary>
        static void WriteFile(BasicCardFileIO io, string name, byte[] data)
        {
            int n = io.OpenFile(name, BasicCardFileOpenMode.ModeOutput, 0);
            io.FilePut(n, data);
            io.CloseFile(n);
        }

        [Fact]
        public void EepromAndFreeMemory()
        {
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                EchoService service = new EchoService();
                service.Init(conn);
                byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
                // Sixteen bytes at 0x2F00; the 24-bit read at 0x2F04 starts four bytes in, so it
                // returns the fifth to seventh values, 5, 6 and 7.
                service.WriteEeprom(0x2F00, data);
                Assert.Equal(data, service.ReadEeprom(0x2F00, 16));
                Assert.Equal(new byte[] { 5, 6, 7 }, service.ReadEeprom24(0x2F04, 3));

                BasicCardFileIO io = new BasicCardFileIO(service);
                // Measured before the file exists; after is taken while the file is open, so both
                // drops show at once.
                int[] before = service.FreeMemory();
                WriteFile(io, "\\MEM.BIN", new byte[100]);
                int n = io.OpenFile("\\MEM.BIN", BasicCardFileOpenMode.ModeInput, 0);
                int[] after = service.FreeMemory();
                Assert.Equal(before[0] - 100, after[0]);                          // the file's bytes
                Assert.True(after[1] < before[1]);                                  // the open file
                // Closed and deleted so memory and the root directory are as they were for later
                // tests.
                io.CloseFile(n);
                io.DeleteFile("\\MEM.BIN");
            }
        }

        [Fact]
        public void NadLoadSequenceAndSecureTransportKeepTheirState()
        {
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                EchoService service = new EchoService();
                service.Init(conn);
                service.AssignNad(0x12);
                // Load sequence state on the card: End with none active fails, a second Start
                // fails, and Abort leaves it inactive for other tests.
                CommsException e = Assert.ThrowsAny<CommsException>(() => service.LoadSequence(LoadSequencePhase.End));
                Assert.Equal(StatusWord.swLoadSequenceNotActive, e.SW1SW2);
                service.LoadSequence(LoadSequencePhase.Start);
                e = Assert.ThrowsAny<CommsException>(() => service.LoadSequence(LoadSequencePhase.Start));
                Assert.Equal(StatusWord.swLoadSequenceActive, e.SW1SW2);
                service.LoadSequence(LoadSequencePhase.Abort);

                BasicCardComponentManager manager = new BasicCardComponentManager(service);
                // A 16-byte key component for the session, the size AES-128 takes; it is deleted
                // at the end.
                int key = manager.CreateComponent(ComponentType.Key, new BasicCardString("\\TRANSPORT"), new byte[0], new byte[16]);
                // Same state checks as the load sequence: ending an inactive session and starting
                // an active one both fail.
                e = Assert.ThrowsAny<CommsException>(() => service.EndSecureTransport());
                Assert.Equal(StatusWord.swSecureTransportInactive, e.SW1SW2);
                service.StartSecureTransport(key, new byte[16]);
                e = Assert.ThrowsAny<CommsException>(() => service.StartSecureTransport(key, new byte[16]));
                Assert.Equal(StatusWord.swSecureTransportActive, e.SW1SW2);
                service.EndSecureTransport();
                manager.DeleteComponent(key);
            }
        }

        // The selector runs as a card request runs it; Init then selects the file it picked.
        static EchoService ServiceFor(ICardReader reader, string applicationFile, out ICardConnection conn)
        {
            EchoService service = new EchoService();
            // Runs before the connection is opened; the selector must accept this reader.
            Assert.True(new ApplicationFileSelector(service, applicationFile).WantThisCard(reader));
            conn = reader.Connect(false);
            service.Init(conn);
            return service;
        }

        // An existing application file is selected in the next test, whose file authentication needs it.
        [Fact]
        public void SelectorPicksAMissingApplicationFile()
        {
            ICardConnection conn = null;
            CommsException e = Assert.ThrowsAny<CommsException>(() => ServiceFor(PcscReaderTests.StandInReader(), "\\NOAPP.BIN", out conn));
            Assert.Equal(StatusWord.swApplicationNotFound, e.SW1SW2);
            // conn is set even though the call threw: ServiceFor assigns it before Init, where the
            // selection fails, so it can still be disposed.
            conn.Dispose();
        }

        [Fact]
        public void SelectedApplicationPrivilegesRightsListAndFileAuthentication()
        {
            ICardReader reader = PcscReaderTests.StandInReader();
            byte[] content = Encoding.ASCII.GetBytes("application");
            // The same 16 bytes serve as the key component's data below and as the HMAC key for
            // the signature.
            byte[] key = Tools.HexBytes("00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF");
            using (ICardConnection conn = reader.Connect(false))
            {
                EchoService setup = new EchoService();
                setup.Init(conn);
                WriteFile(new BasicCardFileIO(setup), "\\AUTH.APP", content);
            }
            ICardConnection appConn;
            EchoService service = ServiceFor(reader, "\\AUTH.APP", out appConn);
            using (appConn)
            {
                BasicCardComponentManager manager = new BasicCardComponentManager(service);
                int p1 = manager.CreateComponent(ComponentType.Privilege, new BasicCardString("\\P1"), new byte[0], new byte[0]);
                int p2 = manager.CreateComponent(ComponentType.Privilege, new BasicCardString("\\P2"), new byte[0], new byte[0]);
                int k = manager.CreateComponent(ComponentType.Key, new BasicCardString("\\FILEKEY"), new byte[0], key);
                service.GrantPrivilege(p1, "\\AUTH.APP");
                service.GrantPrivilege(p2, "\\AUTH.APP");
                // The rights list holds both privileges in the order granted; start 1 skips the
                // first, and a count of 5 past the end returns only what exists.
                Assert.Equal(new[] { p1, p2 }, service.ReadRightsList(0, 5, "\\AUTH.APP"));
                Assert.Equal(new[] { p2 }, service.ReadRightsList(1, 5, "\\AUTH.APP"));
                // HMAC-MD5 of the file's content under the key; the card accepts it, and flipping
                // one bit makes it fail with swBadAuthenticate.
                byte[] signature = new HMACMD5(key).ComputeHash(content);
                service.AuthenticateFile(k, signature);
                signature[0] ^= 1;
                CommsException e = Assert.ThrowsAny<CommsException>(() => service.AuthenticateFile(k, signature));
                Assert.Equal(StatusWord.swBadAuthenticate, e.SW1SW2);
                // Components and the file are removed so later tests start from the same card.
                foreach (int cid in new[] { p1, p2, k }) manager.DeleteComponent(cid);
                new BasicCardFileIO(service).DeleteFile("\\AUTH.APP");
            }
        }

        [Fact]
        public void FileLocksAreSetReadBackAndCleared()
        {
            using (ICardConnection conn = PcscReaderTests.StandInReader().Connect(false))
            {
                EchoService service = new EchoService();
                service.Init(conn);
                BasicCardFileIO io = new BasicCardFileIO(service);
                WriteFile(io, "\\LOCKED.BIN", new byte[] { 1 });
                // Read lock with keys 1 and 2, write lock with no key list, then the custom lock;
                // GetLockInfo reports all three.
                io.SetReadLock("\\LOCKED.BIN", true, new[] { 1, 2 });
                io.SetWriteLock("\\LOCKED.BIN", true, null);
                io.SetCustomLock("\\LOCKED.BIN");
                BasicCardFileLockInfo info = io.GetLockInfo("\\LOCKED.BIN");
                Assert.True(info.IsReadLocked && info.IsWriteLocked && info.IsCustomLocked && info.CustomLockState);
                Assert.Equal(new[] { 1, 2 }, info.ReadKeys);
                // A null key list stays null in the lock info rather than becoming empty.
                Assert.Null(info.WriteKeys);
                // Setting both locks at once replaces both key lists with { 7 }.
                io.SetReadWriteLock("\\LOCKED.BIN", true, new[] { 7 });
                info = io.GetLockInfo("\\LOCKED.BIN");
                Assert.Equal(new[] { 7 }, info.ReadKeys);
                Assert.Equal(new[] { 7 }, info.WriteKeys);
                // Clearing with false removes both locks; the custom lock is not checked
                // afterwards.
                io.SetReadWriteLock("\\LOCKED.BIN", false, null);
                info = io.GetLockInfo("\\LOCKED.BIN");
                Assert.False(info.IsReadLocked || info.IsWriteLocked);
                io.DeleteFile("\\LOCKED.BIN");
            }
        }
    }
}
