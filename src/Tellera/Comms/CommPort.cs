using System;
using System.IO.Ports;

namespace Tellera.Comms {
    /// <summary>
    /// A serial port with the settings of a Win32 DCB: Parity 0-4 is none, odd, even, mark,
    /// space; StopBits 0 is one, 1 one and a half, 2 two; ReadTimeout is in milliseconds.
    /// </summary>
    public class CommPort {
        /// <summary>
        /// The device a port number opens; {0} is PortNum, so com0 is /dev/ttyS0.
        /// </summary>
        public static string PortNameFormat = "/dev/ttyS{0}";

        private static readonly System.IO.Ports.StopBits[] stopBits =
            { System.IO.Ports.StopBits.One, System.IO.Ports.StopBits.OnePointFive, System.IO.Ports.StopBits.Two };

        public int PortNum { get; set; }
        public int BaudRate { get; set; }
        public int ByteSize { get; set; }
        public int Parity { get; set; }
        public int StopBits { get; set; }
        public int ReadTimeout { get; set; }

        private SerialPort port;

        public void Open() {
            SerialPort p = new SerialPort(string.Format(PortNameFormat, PortNum), BaudRate,
                System.IO.Ports.Parity.None, ByteSize, stopBits[StopBits]);
            p.ReadTimeout = ReadTimeout;
            p.Open();
            // A pseudo-terminal has no parity bit and refuses one: it stays without.
            try {
                p.Parity = (System.IO.Ports.Parity)Parity;
            } catch (ArgumentException) { }
            port = p;
        }

        /// <summary>
        /// Returns up to count bytes that arrived within the read timeout, none when nothing came.
        /// </summary>
        public byte[] Read(int count) {
            byte[] buffer = new byte[count];
            int n = 0;
            try {
                n = port.Read(buffer, 0, count);
            } catch (TimeoutException) { }
            Array.Resize(ref buffer, n);
            return buffer;
        }

        public void Write(byte[] data) {
            lock (this)
                port.Write(data, 0, data.Length);
        }

        public void Close() {
            if (port != null)
                port.Close();
        }
    }
}
