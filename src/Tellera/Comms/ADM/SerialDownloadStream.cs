using System;
using System.Threading;

namespace Tellera.Comms.ADM {
    /// <summary>
    /// The serial XMODEM of SerialADM: what is written goes out in 128-byte blocks, each sent
    /// once the one before it was acknowledged (the frames that SerialADM counts in AckCount) or
    /// the download stopped. Close pads the last block with 0x1A, sends EOT and reports the result.
    /// </summary>
    public class SerialDownloadStream : ADMConnection.DownloadStream {
        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte PAD = 0x1A;
        private const int BLOCKSIZE = 128;

        private readonly SerialADM adm;
        private readonly CommPort port;
        private readonly DateTime start = DateTime.Now;
        private int sent;

        public SerialDownloadStream(SerialADM adm, CommPort port) : base(BLOCKSIZE) {
            this.adm = adm;
            this.port = port;
        }

        protected override void WriteBlock(byte[] data, int count) {
            byte[] packet = new byte[BLOCKSIZE + 4];
            packet[0] = SOH;
            packet[1] = (byte)(sent + 1);
            packet[2] = (byte)~packet[1];
            for (int i = 0; i < BLOCKSIZE; i++) {
                packet[i + 3] = i < count ? data[i] : PAD;
                packet[BLOCKSIZE + 3] += packet[i + 3];
            }
            SendAndWait(packet);
        }

        private void SendAndWait(byte[] packet) {
            port.Write(packet);
            sent++;
            while (adm.Downloading && adm.AckCount < sent)
                Thread.Sleep(10);
        }

        protected override void Finish() {
            SendAndWait(new byte[] { EOT });
            adm.FinishedDownload(adm.AckCount >= sent ? DownloadResult.Success : DownloadResult.Failure,
                DateTime.Now - start);
        }
    }
}
