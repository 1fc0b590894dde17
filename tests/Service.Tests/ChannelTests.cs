/*
 * Checks the channel's framing through MemoryMappedFileHelper pairs on one file: codes and
 * messages arrive in order and in full, only the given length is sent, and a receiver started
 * after a message sees only later ones plus one service start notice. Each test uses a channel
 * file in a fresh random folder under Machine.Dir.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Service.Tests
{
    /// <summary>The channel's framing: what SendData writes is what the receiver reads, in order.</summary>
    public class ChannelTests
    {
        private static string NewChannelFile() => Path.Combine(Machine.Dir, Path.GetRandomFileName(), "channel");

        public ChannelTests()
        {
            Machine.Init();
        }

        [Theory]
        [InlineData(101, "{\"dockDevice\":{\"MachineType\":\"40B0\",\"DockId\":\"US2M0A1B2C\"}}")]
        [InlineData(115, "0x12 0x00 0x00 0x00")]
        [InlineData(102, "")]
        [InlineData(106, "Überprüfung – ドック")]
        public void MessageArrivesAsSent(int code, string message)
        {
            string file = NewChannelFile();
            var starts = new ConcurrentQueue<string>();
            // The receiver is started and given 300 ms before the sender opens the same file.
            var received = Machine.Receive(new MemoryMappedFileHelper(file), starts);
            Thread.Sleep(300);
            var service = new MemoryMappedFileHelper(file);

            // The length is the string's char count; the Unicode case must still arrive unchanged.
            service.SendData(code, message.Length, message);
            // A second message checks that order is kept after the first.
            service.SendData(105, 1, "6");

            Machine.WaitUntil(() => received.Count == 2 && !starts.IsEmpty);
            Assert.Equal(new[] { code, 105 }, received.Select(m => m.code));
            Assert.Equal(new[] { message, "6" }, received.Select(m => m.message));
            Assert.Single(starts);
        }

        [Fact]
        public void OnlyTheGivenLengthIsSent()
        {
            string file = NewChannelFile();
            var received = Machine.Receive(new MemoryMappedFileHelper(file));
            Thread.Sleep(300);

            // Length 2 of "100" sends only "10".
            new MemoryMappedFileHelper(file).SendData(103, 2, "100");

            Machine.WaitUntil(() => received.Count == 1);
            Assert.Equal("10", received.Single().message);
        }

        [Fact]
        public void ReceiverStartedLaterSeesOnlyNewMessagesAndTheServiceStart()
        {
            string file = NewChannelFile();
            var service = new MemoryMappedFileHelper(file);
            // Sent before the receiver exists, so "old" must never be received.
            service.SendData(101, 3, "old");
            var starts = new ConcurrentQueue<string>();
            var received = Machine.Receive(new MemoryMappedFileHelper(file), starts);
            // Waits for the start notice so the next message is sent only once the receiver is
            // reading.
            Machine.WaitUntil(() => starts.Count == 1);

            service.SendData(102, 0, "");

            Machine.WaitUntil(() => received.Count == 1);
            Assert.Equal(102, received.Single().code);
        }
    }
}
