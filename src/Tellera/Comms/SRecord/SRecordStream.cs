using System;
using System.Text;
using Tellera.Comms.ADM;

namespace Tellera.Comms.SRecord {
    /// <summary>
    /// Writes what is written to it as S-record text to the inner stream: an S0 header with the
    /// tag, S2 records of at most recordSize bytes at running addresses from 0, and on Close an
    /// S9 termination record, after which the inner stream is closed.
    /// </summary>
    public class SRecordStream : ADMConnection.DownloadStream {
        private readonly System.IO.Stream inner;
        private UInt32 address;

        public SRecordStream(System.IO.Stream inner, string tag, int recordSize) : base(recordSize) {
            this.inner = inner;
            OldSRecord.SRecord.WriteRecord(inner, OldSRecord.SRecord.Type.S0, 0, Encoding.ASCII.GetBytes(tag));
        }

        protected override void WriteBlock(byte[] data, int count) {
            byte[] record = new byte[count];
            Array.Copy(data, record, count);
            OldSRecord.SRecord.WriteRecord(inner, OldSRecord.SRecord.Type.S2, address, record);
            address += (UInt32)count;
        }

        protected override void Finish() {
            OldSRecord.SRecord.WriteRecord(inner, OldSRecord.SRecord.Type.S9, 0, new byte[0]);
            inner.Close();
        }
    }
}
