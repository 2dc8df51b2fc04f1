// Stand-in for the frame, the device at the far end of the ADM serial link; it is not the
// device. It keeps the link alive, acknowledges and echoes user data, and takes XMODEM
// downloads, reporting what it received.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Tellera.Comms.ADM;

namespace Stubs {
    public class Frame {
        private const int SOH = 0x01;
        private const int EOT = 0x04;
        private static readonly byte[] Ack = { 0x10, 0x02, 0, 0, 0, 0x09, 0x06, 0, 0, 0, 0, 0, 0x06 };

        private readonly SerialPort port;
        private readonly List<byte> download = new List<byte>();
        private byte blocks;
        private bool downloading;
        private DateTime nextAlive;

        /// <summary>Raised with each packet received.</summary>
        public event Action<ADMPacket> Received;
        /// <summary>Raised with the text of each download, without its 0x1A padding.</summary>
        public event Action<string> Downloaded;

        public Frame(string device) {
            port = new SerialPort(device, 9600);
            port.ReadTimeout = 50;
        }

        public void Run(CancellationToken stop) {
            port.Open();
            try {
                List<byte> packet = new List<byte>();
                int state = 0, run = 0;     // state 1: after 0xFC; 2: after a run's count
                while (!stop.IsCancellationRequested) {
                    if (!downloading && DateTime.Now >= nextAlive) {
                        Send(ADMPacket.Type.NP_ALIVE, 0, null);
                        nextAlive = DateTime.Now.AddSeconds(1);
                    }
                    int b = ReadByte();
                    if (b < 0) continue;
                    if (state == 1) {
                        if (b == 0xFB || b == 0xFC || b == 0xFD) {
                            packet.Add((byte)b);
                            state = 0;
                        } else {
                            run = b;
                            state = 2;
                        }
                    } else if (state == 2) {
                        for (int i = 0; i < run; i++) packet.Add((byte)b);
                        state = 0;
                    } else if (packet.Count == 0 && (b == SOH || b == EOT)) {
                        Xmodem(b, stop);
                    } else if (b == 0xFD) {
                        Handle(packet.ToArray());
                        packet.Clear();
                    } else if (b == 0xFC) {
                        state = 1;
                    } else {
                        packet.Add(b == 0xFB ? (byte)0x10 : (byte)b);
                    }
                }
            } finally {
                port.Close();
            }
        }

        private int ReadByte() {
            try {
                return port.ReadByte();
            } catch (TimeoutException) {
                return -1;
            }
        }

        private void Handle(byte[] bytes) {
            ADMPacket packet;
            try {
                packet = new ADMPacket(bytes, -1);
            } catch (Exception e) {
                Console.Error.WriteLine("frame: bad packet: " + e.Message);
                return;
            }
            if (Received != null) Received(packet);
            switch (packet.PacketType) {
                case ADMPacket.Type.NP_A_USERDATA:
                    Send(ADMPacket.Type.NP_ACK, packet.SequenceNumber, null);
                    Send(ADMPacket.Type.NP_A_USERDATA, 0, packet.PacketData);
                    break;
                case ADMPacket.Type.NP_CONNECT:
                    Send(ADMPacket.Type.NP_ACK, packet.SequenceNumber, null);
                    break;
            }
        }

        private void Send(ADMPacket.Type type, uint ackNumber, byte[] data) {
            ADMPacket packet = new ADMPacket();
            packet.XCode = 0xFE;
            packet.DestinationAddress = "000.000.000.001";
            packet.PacketType = type;
            packet.AckNumber = ackNumber;
            packet.PacketData = data;
            byte[] bytes = packet.Serialize();
            port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Takes one XMODEM block, or the EOT that ends the download, and answers it.
        /// </summary>
        private void Xmodem(int first, CancellationToken stop) {
            byte[] answer = (byte[])Ack.Clone();
            if (first == EOT) {
                port.Write(answer, 0, answer.Length);
                string text = System.Text.Encoding.ASCII.GetString(download.ToArray()).TrimEnd('\x1A');
                download.Clear();
                blocks = 0;
                downloading = false;
                nextAlive = DateTime.Now;   // the frame restarts after a download
                if (Downloaded != null) Downloaded(text);
                return;
            }
            downloading = true;
            byte[] block = new byte[131];   // number, its complement, 128 bytes, their sum
            for (int i = 0; i < block.Length && !stop.IsCancellationRequested; ) {
                int b = ReadByte();
                if (b >= 0) block[i++] = (byte)b;
            }
            byte sum = 0;
            for (int i = 2; i < 130; i++) sum += block[i];
            if (block[0] == (byte)(blocks + 1) && block[1] == (byte)~block[0] && block[130] == sum) {
                blocks++;
                for (int i = 2; i < 130; i++) download.Add(block[i]);
            } else {
                answer[12] = 0x15;  // NAK
            }
            port.Write(answer, 0, answer.Length);
        }
    }
}
