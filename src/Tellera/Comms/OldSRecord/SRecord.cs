using System;
using System.IO;
using System.Text;

namespace Tellera.Comms.OldSRecord {
    /// <summary>
    /// A Motorola S-record image built in memory: an S0 header, then each record added, as text
    /// lines that Write copies to a stream.
    /// </summary>
    public class SRecord {
        public enum Type { S0, S1, S2, S3, S4, S5, S6, S7, S8, S9 }

        /// <summary>
        /// Bytes of a number field; ADDRESS is the address of an S2 record.
        /// </summary>
        public enum FieldSize { ADDRESS = 3 }

        // Address bytes of each record type, S0 to S9.
        private static readonly int[] addressSize = { 2, 2, 3, 4, 0, 2, 3, 4, 3, 2 };

        private readonly MemoryStream image = new MemoryStream();

        public SRecord(string header) {
            WriteRecord(image, Type.S0, 0, Encoding.ASCII.GetBytes(header));
        }

        public void AddRecord(Type type, byte[] data, UInt32 address) {
            WriteRecord(image, type, address, data);
        }

        public void Write(Stream stream) {
            image.WriteTo(stream);
        }

        /// <summary>
        /// Writes number big-endian into size bytes of into at pos, and moves pos past them.
        /// </summary>
        public static void ConvertNumberInto(UInt32 number, FieldSize size, byte[] into, ref int pos) {
            for (int i = (int)size - 1; i >= 0; i--)
                into[pos++] = (byte)(number >> (8 * i));
        }

        /// <summary>
        /// Writes one record as a text line: type, byte count, address, data, and the ones'
        /// complement of the sum of the bytes from the count on.
        /// </summary>
        public static void WriteRecord(Stream stream, Type type, UInt32 address, byte[] data) {
            byte[] body = new byte[1 + addressSize[(int)type] + data.Length];
            body[0] = (byte)body.Length;
            int pos = 1;
            ConvertNumberInto(address, (FieldSize)addressSize[(int)type], body, ref pos);
            data.CopyTo(body, pos);
            byte sum = 0;
            StringBuilder line = new StringBuilder(type.ToString());
            foreach (byte b in body) {
                sum += b;
                line.Append(b.ToString("X2"));
            }
            line.Append(((byte)~sum).ToString("X2")).Append("\r\n");
            byte[] text = Encoding.ASCII.GetBytes(line.ToString());
            stream.Write(text, 0, text.Length);
        }
    }
}
