/*
 * Checks, character for character, the S-record text of SRecordStream and of the older in-memory
 * SRecord image.
 */
using System.IO;
using System.Text;
using Tellera.Comms.SRecord;
using Xunit;
using OldRecord = Tellera.Comms.OldSRecord.SRecord;

namespace Tellera.Tests {
    public class SRecordTests {
        [Fact]
        public void StreamWritesHeaderDataAndTermination() {
            MemoryStream inner = new MemoryStream();
            Stream stream = new SRecordStream(inner, "hdr", 4);
            stream.Write(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6);
            stream.Close();

            // Records of 4 bytes split the six into S2 lines at addresses 0 and 4; the header
            // checksum is ~(06+68+64+72) = ~0x44 = BB.
            Assert.Equal("S0060000686472BB\r\nS20800000001020304ED\r\nS2060000040506EA\r\nS9030000FC\r\n",
                Encoding.ASCII.GetString(inner.ToArray()));
            Assert.False(inner.CanWrite);
        }

        [Fact]
        public void ImageWritesItsRecords() {
            OldRecord image = new OldRecord("HDR");
            image.AddRecord(OldRecord.Type.S2, new byte[] { 0xAA, 0xBB }, 0x012345);
            image.AddRecord(OldRecord.Type.S9, Encoding.ASCII.GetBytes("Hello"), 0);
            MemoryStream text = new MemoryStream();
            image.Write(text);

            // The S9 here carries data, unlike the stream's empty one: its count 08 is 1 + 2 + 5.
            Assert.Equal("S00600004844521B\r\nS206012345AABB2B\r\nS908000048656C6C6F03\r\n",
                Encoding.ASCII.GetString(text.ToArray()));
        }
    }
}
