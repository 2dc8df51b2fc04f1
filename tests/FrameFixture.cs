using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Tellera.Comms;
using Tellera.Comms.ADM;

namespace Tellera.Tests {
    /// <summary>
    /// A pseudo-terminal pair made by socat: the frame stand-in on one end, CommPort's com0 on
    /// the other.
    /// </summary>
    public class FrameFixture : IDisposable {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "adm-" + Guid.NewGuid().ToString("N"));
        public readonly BlockingCollection<ADMPacket> Received = new BlockingCollection<ADMPacket>();
        public readonly BlockingCollection<string> Downloads = new BlockingCollection<string>();
        private Process socat;
        private CancellationTokenSource stop;
        private Task running;

        public FrameFixture() {
            Directory.CreateDirectory(Dir);
            StartLink();
            // This is static, so every CommPort in the process now opens ttyS{n} in this folder.
            CommPort.PortNameFormat = Dir + "/ttyS{0}";
            StartFrame();
        }

        public void StartLink() {
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Dir + "/ttyS0 pty,raw,echo=0,link=" + Dir + "/frame");
            // Waits up to 50 × 100 ms for both links, going on even if they never appear.
            for (int i = 0; i < 50 && !(File.Exists(Dir + "/ttyS0") && File.Exists(Dir + "/frame")); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Ends socat, which takes both pseudo-terminals with it, and removes their links.
        /// </summary>
        public void StopLink() {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Dir + "/ttyS0");
            File.Delete(Dir + "/frame");
        }

        public void StartFrame() {
            Stubs.Frame frame = new Stubs.Frame(Dir + "/frame");
            // The frame raises these on its own task; the queues let a test thread wait for them.
            frame.Received += Received.Add;
            frame.Downloaded += Downloads.Add;
            stop = new CancellationTokenSource();
            running = Task.Run(() => frame.Run(stop.Token));
        }

        public void StopFrame() {
            stop.Cancel();
            // Waits for Run to return, which closes the frame's port.
            running.Wait();
        }

        /// <summary>
        /// Waits for the frame to receive a packet of that type, passing over others.
        /// </summary>
        public ADMPacket Expect(ADMPacket.Type type) {
            DateTime end = DateTime.Now.AddSeconds(5);
            ADMPacket packet;
            // The timeout shrinks toward the 5 s deadline and never goes below 0.
            while (Received.TryTake(out packet, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if (packet.PacketType == type) return packet;
            throw new TimeoutException("the frame received no " + type);
        }

        public void Dispose() {
            StopFrame();
            StopLink();
            Directory.Delete(Dir, true);
        }
    }
}
