using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Tellera.Comms.ADM;
using Tellera.Exceptions;
using Xunit;

namespace Tellera.Tests {
    public class SerialTests : IClassFixture<FrameFixture> {
        private readonly FrameFixture frame;
        private readonly BlockingCollection<string> broadcasts = new BlockingCollection<string>();
        private readonly BlockingCollection<bool> changes = new BlockingCollection<bool>();
        private readonly BlockingCollection<byte[]> messages = new BlockingCollection<byte[]>();

        public SerialTests(FrameFixture frame) {
            this.frame = frame;
            // The fixture outlives each test, so packets queued by earlier tests are drained
            // first.
            while (frame.Received.TryTake(out _)) { }
        }

        private SerialADM Create() {
            SerialADM adm = SerialADM.newAdmConnection("frame");
            adm.BroadcastMessage += (code, level, text) => broadcasts.Add(text);
            adm.ConnectionChanged += changes.Add;
            adm.MessageReceived += messages.Add;
            return adm;
        }

        private SerialADM Connect() {
            SerialADM adm = Create();
            // Open returns false here even though the link then comes up; only the
            // ConnectionChanged event confirms it.
            Assert.False(adm.Open("com0:9600"));
            AssertConnectionChange(true);
            Assert.True(adm.Connected);
            return adm;
        }

        private void AssertConnectionChange(bool expected) {
            // The 12 s must cover noticing the loss of a frame that has fallen silent.
            Assert.True(changes.TryTake(out bool connected, 12000), "no connection event");
            Assert.Equal(expected, connected);
        }

        private void AssertBroadcast(string part) {
            string text;
            // Broadcasts without the text are skipped; the search fails once none arrives for 2 s.
            while (broadcasts.TryTake(out text, 2000))
                if (text.Contains(part)) return;
            Assert.Fail("no broadcast with " + part);
        }

        // Starts right after a keep-alive, so that none arrives while the download begins.
        private void AfterAlive() {
            // Old packets are drained so that the awaited NP_ALIVE is a fresh one.
            while (frame.Received.TryTake(out _)) { }
            frame.Expect(ADMPacket.Type.NP_ALIVE);
        }

        private static string[] Lines(string text) {
            return text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void OpenRejectsBadAddressesAndReportsAMissingPort() {
            SerialADM adm = Create();
            // These malformed addresses throw; com5 is well formed, but the fixture's folder has
            // no ttyS5, so Open returns false and broadcasts it.
            foreach (string address in new[] { "xx0", "com16", "com0:1000" })
                Assert.Throws<TelleraInvalidParameterException>(() => adm.Open(address));
            Assert.False(adm.Open("com5"));
            AssertBroadcast("Frame not available");
            Assert.False(adm.Connected);
        }

        [Fact]
        public void OpenPollsAndConnects() {
            SerialADM adm = Connect();
            try {
                AssertBroadcast("Connecting to Frame");
                // Expect drops other types, so a CONNECT arriving before the first ALIVE would
                // fail this.
                frame.Expect(ADMPacket.Type.NP_ALIVE);
                frame.Expect(ADMPacket.Type.NP_CONNECT);
            } finally {
                adm.Close();
            }
        }

        [Fact]
        public void UserDataIsSentAndReceived() {
            SerialADM adm = Connect();
            try {
                adm.Send(Encoding.ASCII.GetBytes("ping"));
                // The frame acknowledges and echoes the data; the NP_ACK then expected comes from
                // SerialADM.
                Assert.Equal("ping", Encoding.ASCII.GetString(frame.Expect(ADMPacket.Type.NP_A_USERDATA).PacketData));
                Assert.True(messages.TryTake(out byte[] echo, 5000));
                Assert.Equal("ping", Encoding.ASCII.GetString(echo));
                frame.Expect(ADMPacket.Type.NP_ACK);
            } finally {
                adm.Close();
            }
        }

        [Fact]
        public void DownloadSendsSRecordsOverXmodem() {
            byte[] data = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
            SerialADM adm = Connect();
            try {
                AfterAlive();
                adm.Download(new MemoryStream(data), "hdr");
                Assert.True(frame.Downloads.TryTake(out string text, 5000));
                string[] lines = Lines(text);
                Assert.Equal("S0060000686472BB", lines[0]);
                Assert.Equal("S9030000FC", lines[^1]);
                Assert.Equal(data, lines[1..^1].SelectMany(line => Convert.FromHexString(line[10..^2])).ToArray());
                // One acknowledgement per XMODEM packet: 128-byte blocks rounded up, plus the EOT;
                // 300 characters of text give 3 + 1 = 4.
                Assert.Equal((text.Length + 127) / 128 + 1, adm.AckCount);
                AssertBroadcast("Download Success");
            } finally {
                adm.Close();
            }
        }

        [Fact]
        public void ConfigurationDownloadCarriesThePowerSum() {
            string name = Path.Combine(frame.Dir, "config");
            using (BinaryWriter pca = new BinaryWriter(File.Create(name + ".pca")))
                for (uint slot = 0; slot < 32; slot++) pca.Write(slot * 0x40);
            File.WriteAllBytes(name + ".ADD", new byte[] { 0, 1, 0, 2 });
            SerialADM adm = Connect();
            try {
                // Slot 27 in two records, its second after slot 26's, then shorter than the sum's place.
                foreach ((int size, string first) in new[] { (120, "S2680006C0"), (20, "S2280006C0") }) {
                    for (int slot = 0; slot < 32; slot++) {
                        // Each file's second byte is the slot number; with the .ADD words 1 and 2
                        // the sum is 3 + 496 = 499 = 0x1F3, and slot 27's extra bytes are zeros.
                        byte[] words = new byte[slot == 27 ? size : 2];
                        words[1] = (byte)slot;
                        File.WriteAllBytes(name + "." + (Slot)slot, words);
                    }
                    AfterAlive();
                    adm.Download(name);
                    Assert.True(frame.Downloads.TryTake(out string text, 5000));
                    string[] lines = Lines(text);
                    // A record holds at most 100 bytes (count 0x68 = 1 + 3 + 100), so 120 bytes
                    // take a second record at 0x6C0 + 100 = 0x724 and one more line.
                    Assert.Equal(size > 100 ? 36 : 35, lines.Length);
                    Assert.Equal("S00600004844521B", lines[0]);
                    if (size > 100) Assert.StartsWith("S218000724", lines[29]);
                    // Slot 27's first record comes last, at its offset, with the sum of all words (3 + 0 + 1 + ... + 31) at bytes 32-35.
                    Assert.StartsWith(first, lines[^2]);
                    // With 20 bytes, the count 0x28 = 1 + 3 + 36 shows the record stretched to
                    // reach the sum at bytes 32-35.
                    Assert.Equal(new byte[] { 0, 0, 0x01, 0xF3 }, Convert.FromHexString(lines[^2][10..^2])[32..36]);
                    AssertBroadcast("Download Success");
                }
            } finally {
                adm.Close();
            }
        }

        [Fact]
        public void CloseEndsTheLinkAndOpenWorksAgain() {
            SerialADM adm = Connect();
            adm.Close();
            Assert.False(adm.Connected);
            Assert.False(adm.Open("com0:9600"));
            AssertConnectionChange(true);
            adm.Close();
        }

        [Fact]
        public void SilentFrameIsLost() {
            // Silent for 8 s, then a port that fails and cannot be opened again.
            foreach (bool portFails in new[] { false, true }) {
                // Events from the previous round are drained, so the loss seen is this round's.
                while (changes.TryTake(out _)) { }
                SerialADM adm = Connect();
                frame.StopFrame();
                if (portFails) frame.StopLink();
                try {
                    AssertConnectionChange(false);
                    Assert.False(adm.Connected);
                } finally {
                    // The link is restored before the frame, since the frame opens its end; later
                    // tests share the fixture.
                    if (portFails) frame.StartLink();
                    frame.StartFrame();
                    adm.Close();
                }
            }
        }
    }
}
