using System;
using System.IO;
using System.Reflection;

namespace Tellera.Comms.ADM {
    /// <summary>
    /// How a download ended.
    /// </summary>
    public enum DownloadResult {
        Success,    // every block was acknowledged, the end included
        Failure     // one or more were not
    }

    /// <summary>
    /// One end of an ADM link: opening and closing it, the messages it carries and its downloads.
    /// </summary>
    public abstract class ADMConnection {
        protected readonly string matrixAddress;

        /// <summary>Raised with the two numbers and the text of a message for the user.</summary>
        public event Action<int, int, string> BroadcastMessage;
        /// <summary>Raised with the new state when the link connects or is lost.</summary>
        public event Action<bool> ConnectionChanged;
        /// <summary>Raised with the user data of each message received.</summary>
        public event Action<byte[]> MessageReceived;

        protected ADMConnection(string matrixAddress) {
            this.matrixAddress = matrixAddress;
        }

        /// <summary>
        /// Creates the subclass type through its non-public (string) constructor; the caller then opens it.
        /// </summary>
        protected static ADMConnection NewAdmConnection(Type type, string matrixAddress) {
            return (ADMConnection)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { matrixAddress }, null);
        }

        public abstract bool Connected { get; }

        public abstract bool Open(string address);

        public void Close() {
            doClose();
        }

        protected abstract void doClose();

        public void Send(byte[] data) {
            SendMessage(data);
        }

        protected abstract void SendMessage(byte[] MessageData);

        protected void RaiseBroadcastMessage(int code, int level, string message) {
            if (BroadcastMessage != null) BroadcastMessage(code, level, message);
        }

        protected void ConnectionStateChanged(bool connected) {
            if (ConnectionChanged != null) ConnectionChanged(connected);
        }

        protected void ReceiveMessage(byte[] data) {
            if (MessageReceived != null) MessageReceived(data);
        }

        /// <summary>
        /// Copies data to the link through the stream that WrapDownloadStream puts around GetDownloadStream.
        /// </summary>
        public void Download(Stream data, string Tag) {
            Stream stream = WrapDownloadStream(GetDownloadStream(), Tag);
            data.CopyTo(stream);
            stream.Close();
        }

        protected abstract DownloadStream GetDownloadStream();

        protected abstract Stream WrapDownloadStream(DownloadStream stream, string Tag);

        public virtual void FinishedDownload(DownloadResult result, TimeSpan t) {
            RaiseBroadcastMessage(0, 100, "Download " + result + " in " + t.TotalSeconds.ToString("0.0") + " s");
        }

        /// <summary>
        /// A write-only stream that hands on what is written in blocks of a fixed size; on
        /// Close the last, shorter block goes out, then Finish ends the download.
        /// </summary>
        public abstract class DownloadStream : Stream {
            private readonly byte[] block;
            private int filled;
            private bool closed;

            protected DownloadStream(int blockSize) {
                block = new byte[blockSize];
            }

            protected abstract void WriteBlock(byte[] data, int count);

            protected abstract void Finish();

            private void WriteLast() {
                if (filled > 0) WriteBlock(block, filled);
                filled = 0;
            }

            protected override void Dispose(bool disposing) {
                if (!closed) {
                    closed = true;
                    WriteLast();
                    Finish();
                }
                base.Dispose(disposing);
            }

            public override void Write(byte[] buffer, int offset, int count) {
                while (count > 0) {
                    int n = Math.Min(count, block.Length - filled);
                    Array.Copy(buffer, offset, block, filled, n);
                    filled += n;
                    offset += n;
                    count -= n;
                    if (filled == block.Length) WriteLast();
                }
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
