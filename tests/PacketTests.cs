using System;
using System.Linq;
using System.Net;
using Tellera.Comms.ADM;
using Xunit;

namespace Tellera.Tests {
    public class PacketTests {
        [Fact]
        public void BroadcastPacketSerializesAndDecodes() {
            ADMPacket packet = new ADMPacket(IPAddress.Parse("10.0.0.2"), 3, 7);
            packet.PacketType = ADMPacket.Type.NP_USERDATA;
            packet.SequenceNumber = 42;
            packet.PacketData = new byte[] { 1, 2, 3 };
            byte[] bytes = packet.Serialize();

            // Three data bytes give 103 bytes in all, and bytes 6-9 spell that length in four
            // ASCII digits.
            Assert.Equal(103, bytes.Length);
            Assert.Equal("0103", System.Text.Encoding.ASCII.GetString(bytes, 6, 4));
            Assert.NotEqual(0, packet.CheckSum);

            ADMPacket decoded = new ADMPacket(bytes, -1);
            Assert.Equal(packet.CheckSum, decoded.CheckSum);
            // Built from an IP, the packet is a broadcast: the IP becomes the source, written
            // three digits per octet, and the destination field comes back NUL-padded.
            Assert.Equal("255.255.255.255", decoded.DestinationAddress.TrimEnd('\0'));
            Assert.Equal("010.000.000.002", decoded.SourceAddress);
            Assert.Equal(3u, decoded.SourceCID);
            Assert.Equal(7u, decoded.DestinationCID);
            Assert.Equal(42u, decoded.SequenceNumber);
            Assert.Equal(ADMPacket.Type.NP_USERDATA, decoded.PacketType);
            Assert.Equal(new byte[] { 1, 2, 3 }, decoded.PacketData);

            // A serial port number replaces the source.
            Assert.Equal("000.000.000.001", new ADMPacket(bytes, 0).SourceAddress);
        }

        [Fact]
        public void PacketToALocalNodeIsCompressed() {
            ADMPacket packet = new ADMPacket();
            packet.DestinationAddress = "000.000.000.001";
            packet.PacketData = new byte[] { 16, 251, 252, 253, 7, 7, 7, 7, 7 };
            byte[] bytes = packet.Serialize();

            // 16 is 251, 251-253 are escaped by 252, five 7s are 252 5 7, and 253 closes the packet.
            byte[] tail = { 251, 252, 251, 252, 252, 252, 253, 252, 5, 7, 253 };
            Assert.Equal(tail, bytes.Skip(bytes.Length - tail.Length).ToArray());

            // Runs are capped at 250.
            packet.PacketData = Enumerable.Repeat((byte)9, 300).ToArray();
            bytes = packet.Serialize();
            // 300 nines become runs of 250 and 50, each written as 252, count, 9, then the closing
            // 253.
            Assert.Equal(new byte[] { 252, 250, 9, 252, 50, 9, 253 }, bytes.Skip(bytes.Length - 7).ToArray());
        }

        [Fact]
        public void BadPacketsThrow() {
            byte[] bytes = new ADMPacket().Serialize();
            // A byte of an empty packet is changed so its checksum fails; 99 zero bytes must throw
            // ADMException or a subtype.
            bytes[99]++;
            Assert.Throws<ChecksumFailException>(() => new ADMPacket(bytes, -1));
            Assert.ThrowsAny<ADMException>(() => new ADMPacket(new byte[99], -1));
        }

        [Fact]
        public void AddressTextKeepsZeroOctets() {
            IPAddress ip = ADMPacket.IpFromString("010.000.000.001");
            // Zeros are dropped in parsing and restored by IpToString.
            Assert.Equal(IPAddress.Parse("10.0.0.1"), ip);
            Assert.Equal("010.000.000.001", ADMPacket.IpToString(ip));
            Assert.Equal(IPAddress.Any, ADMPacket.IpFromString("000.000.000.000"));
        }

        [Fact]
        public void MessageFlagsMapToBits() {
            Assert.Equal(0x30, (byte)new MessageFlags());

            MessageFlags flags = (byte)0x05;
            Assert.True(flags.MoreToFollow);
            Assert.True(flags.ChangeMessage);
            Assert.False(flags.First);

            // 0x05 less MoreToFollow plus First gives 0x14, so MoreToFollow is 0x01, First 0x10,
            // and 0x04 stays for ChangeMessage.
            flags.MoreToFollow = false;
            flags.First = true;
            Assert.Equal(0x14, (byte)flags);
            // 0x101 gives 0x01, with the high byte dropped.
            Assert.Equal(0x01, (byte)(MessageFlags)(ushort)0x101);
        }
    }
}
