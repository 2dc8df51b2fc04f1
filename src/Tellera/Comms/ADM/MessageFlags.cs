/*
 * Holds eight flag bits in a BitArray that converts implicitly to and from a byte through
 * BitArrayConverter. New instances start with bits 4 and 5 set, and named properties read or write
 * single bits.
 */
using System.Collections;
using Tellera.Common;

namespace Tellera.Comms.ADM {
	public class MessageFlags {
        enum Field {
            E = 0,
            M = 1,
            U = 2,
            G = 3,
            S = 4,
            N = 5
        };

        BitArray b = new BitArray(8);

        public static implicit operator byte(MessageFlags flags) {
            return BitArrayConverter.ToByte(flags.b);
        }

        public static implicit operator MessageFlags(byte val) {
            MessageFlags m = new MessageFlags();
            BitArrayConverter.Set(m.b, 0, 8, val);
            return m;
        }

        public static implicit operator MessageFlags(ushort val) {
            MessageFlags m = new MessageFlags();
            BitArrayConverter.Set(m.b, 0, 8, val);
            return m;
        }


        public MessageFlags() {
			b[(int)Field.N] = true;
			b[(int)Field.S] = true;
		}

		public bool MoreToFollow {
			get { return b[(int)Field.E]; }
			set { b[(int)Field.E] = value; }
		}


		/// <summary>
		/// This is a read-only view of bit 2; it can be set only by converting from a byte or
		/// ushort.
		/// </summary>
		public bool ChangeMessage {
			get { return b[(int)Field.U]; }
		}


		public bool First {
			get { return b[(int)Field.S]; }
			set { b[(int)Field.S] = value; }
		}
	}
}
