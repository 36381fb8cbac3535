using System.IO;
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
        public BasicCardString Echo(byte increment, BasicCardString s) { return CmdEcho(increment, s); }
        public BasicCardString ApplicationID(int index) { return CmdGetApplicationID(index, 0); }
    }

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
                BasicCardString echoed = service.Echo(1, new BasicCardString("ABC"));
                Assert.Equal("BCD", echoed.ToString());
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
                int cid = manager.CreateComponent(ComponentType.Key, name, new byte[] { 0x10 }, new byte[] { 1, 2, 3 });
                Assert.Equal(cid, manager.FindComponent(ComponentType.Key, name));
                Assert.Equal(name, manager.ComponentName(cid));
                manager.WriteData(cid, new byte[] { 9 });
                Assert.Equal(new byte[] { 9 }, manager.ReadData(cid));
                Assert.Equal(new byte[] { 0x10 }, manager.ReadAttr(cid));
                manager.DeleteComponent(cid);
                CommsException e = Assert.ThrowsAny<CommsException>(() => manager.FindComponent(ComponentType.Key, name));
                Assert.Equal(StatusWord.swComponentNotFound, e.SW1SW2);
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
                dir.Create();
                BasicCardBinaryFile file = dir.GetBinaryFile("LOG.BIN");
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
                Assert.Equal(new[] { "OLD.BIN" }, new BasicCardDirectory("\\DATA", null, io).ListNames());

                BasicCardFileIOException notEmpty = Assert.Throws<BasicCardFileIOException>(() => dir.Remove());
                Assert.Equal(BasicCardFileError.feDirNotEmpty, notEmpty.ErrorCode);
                BasicCardFileIOException missing = Assert.Throws<BasicCardFileIOException>(
                    () => io.OpenFile("\\NONE", BasicCardFileOpenMode.ModeInput, 0));
                Assert.Equal(BasicCardFileError.feFileNotFound, missing.ErrorCode);
                file.Remove();
                dir.Remove();
                Assert.Empty(root.ListNames());
            }
        }
    }
}
