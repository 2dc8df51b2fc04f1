/*
 * Converts packets between an object form and a wire format made of a 100-byte header and the
 * payload that follows it. The header holds ASCII decimal numbers and NUL-padded address text at
 * fixed offsets. Reading parses each field and rejects the buffer if the additive checksum over
 * bytes from offset 6 does not match. Writing does the reverse and stamps the checksum last. It
 * also run-length compresses the buffer when the destination's first three octets are zero.
 */
using System;
using System.Text;
using System.Collections;
using System.Net;

namespace Tellera.Comms.ADM 
{
	public class ADMPacket 
	{
		const char Nine		= '9';
		const char Zero		= '0';

        /// <summary>
        /// Byte offsets of the header fields. Each field runs up to the next offset, so the widths
        /// are 1, 5, 4, 4, 3, 15, 4, 15, 4, 6, 6, 2 and 2, ending at byte 67 of the 100-byte
        /// header.
        /// </summary>
        private enum Field {
            XCode = 0,
            CheckSum = 1,
            PacketLength = 6,
            HeaderLength = 10,
            Destination = 13, 
            DestinationNode = 28, 
            Source = 32, 
            SourceNode = 47, 
            SequenceNumber = 51, 
            AckNumber = 57, 
            ProtocolVersion = 63, 
            PacketType = 65 
        };
        public enum Type : byte { 
            NP_TEST, 
            NP_ACK, 
            NP_NACK, 
            NP_A_USERDATA, 
            NP_USERDATA, 
            NP_ALIVE, 
            NP_RU_THERE, 
            NP_WHO, 
            NP_CONNECT, 
            /// <summary>
            /// Value 9 is skipped, so NP_XOFF is 10 and the two members after it are 11 and 12.
            /// </summary>
            NP_XOFF = 10, 
            NP_XON,
            NP_CANCEL 
        };

        public byte         XCode;
        public ushort       CheckSum;
        public int          PacketLength;
        public ushort       HeaderLength;
        public string       DestinationAddress;
        public uint         DestinationCID;
        public string       SourceAddress;
        public uint         SourceCID;
        public uint         SequenceNumber;
        public uint         AckNumber;
        public byte         ProtocolVersion;
        public ADMPacket.Type      PacketType;
        public byte[]       PacketData;

        /// <summary>
        /// A com of zero or more replaces the parsed source address with 000.000.000.NNN built from
        /// com + 1. A negative com keeps the address read from the buffer.
        /// </summary>
        public ADMPacket(byte[] stream, int com)
        {
            deserialize(stream, com);
        }

        public ADMPacket(IPAddress source, uint srcCid, uint destCid)
        {
            init(source, srcCid, destCid);
        }
        public ADMPacket(IPAddress source)
        {
            init(source, 1, 255);
        }
        public ADMPacket()
        {
            init(IPAddress.Any, 1, 255);
        }

        /// <summary>
        /// These defaults describe a header-only packet sent to broadcast, so Serialize will not
        /// compress it unless DestinationAddress is changed.
        /// </summary>
        private void init(IPAddress source, uint srcCid, uint destCid)
        {
            PacketLength        = 100;
            HeaderLength        = 100;
            DestinationAddress  = IPAddress.Broadcast.ToString();
            DestinationCID      = destCid;
            SourceAddress       = IpToString(source);
            SourceCID           = srcCid;
            SequenceNumber      = 0;
            AckNumber           = 0;
            ProtocolVersion     = 10;            
        }

        protected void deserialize(byte[] stream, int com)
        {
				Encoding enc = Encoding.ASCII;

                // A null buffer is treated as 100 zero bytes. NUL fields parse to 0, and a zero
                // PacketLength gives a zero checksum, so such a buffer passes the check.
                if(stream == null)
					stream = new byte[100];

                if(stream.Length < 100)
                    throw new ADMException("Packet too short - expected at least 100 bytes, got " + stream.Length);

                XCode               = stream[(int)Field.XCode];
                CheckSum            = (ushort)fatol(stream, (int)Field.CheckSum, 5);
                PacketLength        = (int)fatol(stream,   (int)Field.PacketLength,   4);
        		// The checksum covers the length the header claims, not the buffer's length. A
        		// claimed length beyond the buffer or over 950 yields 0, which matches only a
        		// stored checksum of 0.
        		ushort crc = lNetCalcChecksum(stream, PacketLength);
        		if(crc != CheckSum) throw new ChecksumFailException(crc, CheckSum);
				HeaderLength        = (ushort)fatol(stream, (int)Field.HeaderLength,  3);
                DestinationAddress  = enc.GetString(stream, (int)Field.Destination,   15);
                DestinationCID      = fatol(stream, (int)Field.DestinationNode, 4);
                SourceAddress       = enc.GetString(stream, (int)Field.Source,    15);
                SourceCID           = fatol(stream, (int)Field.SourceNode,      4);

				if(com >= 0) {
					// Example: com 4 gives 0005, whose last three digits make 000.000.000.005.
					SourceAddress = "000" + (com + 1);
                    SourceAddress = "000.000.000." + SourceAddress.Substring(SourceAddress.Length - 3, 3);
				}

                SequenceNumber      = fatol(stream, (int)Field.SequenceNumber,  6);
                AckNumber           = fatol(stream, (int)Field.AckNumber,       6);
                ProtocolVersion     = (byte)fatol(stream, (int)Field.ProtocolVersion, 2);
                PacketType          = (Type)fatol(stream, (int)Field.PacketType, 2);
                // The payload is everything after the header up to the end of the buffer, whatever
                // PacketLength says.
                PacketData          = Extract(stream, 100, stream.Length-100);
        }

        public byte[] Serialize()
        {
				Encoding enc = Encoding.ASCII;

                // PacketLength is recomputed from the payload, so any value the caller set is
                // overwritten.
                PacketLength = 100;
                if (PacketData != null)
                    PacketLength += PacketData.Length;
                
				byte[] buffer = new byte[PacketLength];

                buffer[(int)Field.XCode] = XCode;
                ltofa(buffer, (uint)PacketLength, (int)Field.PacketLength, 4);
                ltofa(buffer, HeaderLength, (int)Field.HeaderLength, 3);
                atofa(buffer, DestinationAddress, (int)Field.Destination, 15);
                ltofa(buffer, DestinationCID, (int)Field.DestinationNode, 4);
                atofa(buffer, SourceAddress, (int)Field.Source, 15);
                ltofa(buffer, SourceCID, (int)Field.SourceNode, 4);
                ltofa(buffer, SequenceNumber, (int)Field.SequenceNumber, 6);
                ltofa(buffer, AckNumber, (int)Field.AckNumber, 6);
                ltofa(buffer, ProtocolVersion, (int)Field.ProtocolVersion, 2);
                ltofa(buffer, (byte)PacketType, (int)Field.PacketType, 2);
                if (PacketData != null)
                    PacketData.CopyTo(buffer, 100);

                // The checksum is computed after every other field is written. It skips bytes 0 to
                // 5, so writing it into offsets 1 to 5 does not change it.
                CheckSum = lNetCalcChecksum(buffer, PacketLength);
                ltofa(buffer, CheckSum, (int)Field.CheckSum, 5);

				// only compress if nobody is assigned...
				if((IpFromString(DestinationAddress).Address & 0x00ffffff) == 0) {		// dest addr == 000.000.000.xxx
					// Both addresses are zeroed on the wire, so the checksum must be recomputed
					// before compressing. The CheckSum field keeps the earlier value.
					atofa(buffer, "000.000.000.000", (int)Field.Destination, 15);
					atofa(buffer, "000.000.000.000", (int)Field.Source, 15);
					ltofa(buffer, lNetCalcChecksum(buffer, PacketLength), (int)Field.CheckSum, 5);
					buffer = CompressPacket(buffer);
				}
				return buffer;
        }

        /// <summary>
        /// Writes text as one byte per character, cut at length and padded with NUL bytes; null is
        /// written as all NULs.
        /// </summary>
        private static void atofa(byte[] buffer, string text, int off, int length) 
		{
			if(text == null) text = "";
			for(int i=0; i<length; i++) {
				byte ch = 0;
				if(i < text.Length) ch = (byte)text[i];
				buffer[off + i] = ch;
			}
		}

        /// <summary>
        /// Writes number as zero-padded ASCII decimal of exactly length digits. A wider number
        /// keeps only its low digits: 12345 in width 4 becomes 2345, and 100 becomes 0100.
        /// </summary>
        private static void ltofa(byte[] buffer, uint number, int off, int length) 
		{
			string txt = "";
			while(txt.Length < length) txt += "00000000000000000000000000";
			txt += number;
			txt = txt.Substring(txt.Length - length, length);
			for(int i=0; i<length; i++)
				buffer[off + i] = (byte)(txt[i]);
		}

        /// <summary>
        /// Parses an ASCII decimal field. Any text Convert.ToUInt32 rejects, such as NUL padding,
        /// non-digits or overflow, reads as 0.
        /// </summary>
        private static uint fatol(byte[] str, int off, int length)
		{
			string s = Encoding.ASCII.GetString(str, off, length);
			try {
				return Convert.ToUInt32(s);
			} catch {
				return 0;
			}
		}

        /// <summary>
        /// Sums bytes 6 to nLength-1 into a 16-bit value that wraps on overflow. A length of 6 or
        /// less, over 950, or past the buffer gives 0.
        /// </summary>
        private static ushort lNetCalcChecksum(byte[] buffer, int nLength) 
		{
			ushort usChecksum = 0;

			if (nLength > buffer.Length)    /* Check in range */
				return(0);

			if (nLength > 6 && nLength <= 950) {
				int nIndex = nLength - 6;
				int nBufferPtr = 6;
				while ( nIndex-- > 0 ) {
					usChecksum += buffer[nBufferPtr++];
				}
			}
			return(usChecksum);
		}

		private static ushort lNetCalcChecksum(byte[] buffer) 
		{
			return lNetCalcChecksum(buffer, buffer.Length);
		}

        /// <summary>
        /// Encodes with 252 as an escape byte. The bytes 251 to 253 become 252 followed by the
        /// byte, a run of 4 to 250 equal bytes becomes 252, count, byte, and 253 ends the output.
        /// Counts never exceed 250, so a reader can tell a count from an escaped byte. Example: 48
        /// 48 48 48 48 becomes 252 5 48 253.
        /// </summary>
        private static byte[] CompressPacket(byte[] buffer)
		{
			ArrayList al = new ArrayList();
			int idx = 0;
			int len = buffer.Length;
			while(idx < len) {
				switch(buffer[idx]) {
					case 251:
					case 252:
					case 253:
						al.Add((byte)252);
						al.Add(buffer[idx++]);	// for X >= 251
						break;
					// This case is checked before runs, so a run of 16s is written as one 251 per
					// byte.
					case 16:
						al.Add((byte)251);		// collapse shifted Xs to 251
						idx++;
						break;
					default:
						if(len-idx >= 4 && (buffer[idx] == buffer[idx+1] && 
							buffer[idx] == buffer[idx+2] && buffer[idx] == buffer[idx+3]))
						{					// if four or more are found
							// n bounds the whole run, including the first four bytes, so the count
							// fits in a byte and stays at most 250.
							int n = Math.Min(len-idx, 250);
							byte i = 4;
							byte ch = buffer[idx];		// collapse repeated Xs
							idx += 4;
							while(i < n && buffer[idx] == ch) {i++; idx++;}
							al.Add((byte)252);
							al.Add(i);					// repeat count
							al.Add(ch);
						} else {
							al.Add(buffer[idx++]);	// normal copy
						}
						break;
				}
			}
			al.Add((byte)253);
			byte[] compressedBuffer = new byte[al.Count];
			al.CopyTo(compressedBuffer);
			return compressedBuffer;
		}

        /// <summary>
        /// Copies size bytes starting at start; a range past the end of from throws.
        /// </summary>
        public static byte[] Extract(byte[] from, int start, int size)
        {
            byte[] b = new byte[size];
            for (int q = 0; q < size; q++)
                b[q] = from[q + start];
            return b;
        }

		public static string IpToString(IPAddress ip)
		{
			byte[] b = BitConverter.GetBytes(ip.Address);
            string s = "";
            string t = "000" + b[0];
            s += t.Substring(t.Length-3, 3);
            s += ".";
            t = "000" + b[1];
			s += t.Substring(t.Length-3, 3);
            s += ".";
            t = "000" + b[2];
			s += t.Substring(t.Length-3, 3);
            s += ".";
            t = "000" + b[3];
			s += t.Substring(t.Length-3, 3);
			return s;
		}

		public static IPAddress IpFromString(string ipAddress)
		{
			if(ipAddress == null) throw new ArgumentNullException();
			string[] ipb = ipAddress.Split(new char[] {'.'});
			if(ipb.Length != 4) throw new ArgumentException("IP-Address must be in the form x.x.x.x");
            // Leading zeros are stripped so padded octets such as 010 parse as decimal; an
            // all-zero octet keeps one zero.
            string s = (ipb[0].TrimStart(new char[] {Zero}).PadLeft(1, Zero)+"."+
                        ipb[1].TrimStart(new char[] {Zero}).PadLeft(1, Zero)+"."+
                        ipb[2].TrimStart(new char[] {Zero}).PadLeft(1, Zero)+"."+
                        ipb[3].TrimStart(new char[] {Zero}).PadLeft(1, Zero));
			IPAddress ip = IPAddress.Parse(s);
			return ip;
		}
    }
}
