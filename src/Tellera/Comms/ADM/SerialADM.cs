/*
 * Runs the ADM messenger over a serial port. Open parses a "comN:baud" address, configures and
 * opens CommPort, starts a background read thread and polls with an NP_ALIVE packet, returning
 * before any answer. The read thread passes bytes one at a time to Receive, which buffers them in
 * pBuffer and strips 13-byte download acknowledgement frames while a download runs. Receive then
 * finds a frame ending in an unescaped 0xFD, decodes it with ExpandPacket and acts on its packet
 * type, with replies built by lReplyPacket and written by lNetTransmit on the same thread. The
 * connected flag rises on the first NP_ALIVE and drops after eight seconds without any decoded
 * packet or acknowledgement, or when the port cannot be reopened. Download and SendConfiguration
 * build an S-record image from a set of files and push it through the stream from
 * GetDownloadStream, which allows one download at a time through the downloading flag.
 */
using System;
using Tellera.Comms;
using Tellera.Comms.SRecord;
using PririDex;
using Tellera.Exceptions;
using Tellera.Common;
using System.IO;
using System.Threading;
using System.Collections;
using System.Text;
using Tellera.Comms.OldSRecord;

namespace Tellera.Comms.ADM
{
    /// <summary>
    /// This class implements the serial end of the Audio Devices database messenger (ADM)
    /// </summary>

    public class SerialADM : ADMConnection
    {
        private const int ASYNC_READ_TIMEOUT = 1;
        /// <summary>
        /// Capacity of pBuffer; when nSize reaches it, Receive flushes every buffered byte before
        /// storing the next one, so a frame of 2000 or more encoded bytes without a 0xFD never
        /// decodes.
        /// </summary>
        private const int BUFSIZE = 2000;

        private enum NetMessage
        {
            E_NET_CLOSE,
            E_NET_OPEN,
            E_NET_ERROR,
            E_NET_OK
        };

        /// <summary>
        /// Result of lNetTransmit: NET_OK for packet types that expect no acknowledgement and
        /// NET_ERR_ACKOUTSTANDING (9) for every other type.
        /// </summary>
        private enum NetResult
        {
            NET_OK,
            NET_ERR_ACKOUTSTANDING = 9
        };

        /// <summary>
        /// Per-link protocol flags shared through the static ClientData; Receive clears
        /// AckOutStanding when an NP_ACK carries TransmittedSequence and sets ReceiveMessageLost on
        /// NP_CANCEL, and lProcessControlStatus flips the TransmitXOn/TransmitXOff pair.
        /// </summary>
        public struct CLIENTDATA
        {
            public bool AckOutStanding;
            public bool ReceiveXOff;
            public bool ReceiveXOn;
            public bool TransmitXOff;
            public bool TransmitXOn;
            public bool ReceiveMessageLost;
            public bool TransmitMessageLost;
            public int Retries;
            public uint LastSendTime;
            public uint TransmitSequence;
            public uint TransmittedSequence;
            public ADMPacket TransmitPacket;
            public bool ReceiveReady;   // Callback triggers on Recieve or transmit completions
            public bool ReceiveOverRun; // Receiver buffers were too small for message	
            public ADMPacket ReceivePacket;
        };

        /// <summary>
        /// One port object serves the read thread, every lNetTransmit write and the
        /// SerialDownloadStream handed out by GetDownloadStream, so reads and writes can come from
        /// different threads.
        /// </summary>
        private CommPort CommPort;


        /// <summary>
        /// Static global structure holding the client state
        /// </summary>
        private static CLIENTDATA ClientData;

        /// <summary>
        /// Count of valid bytes at the front of pBuffer; Receive appends at this index and shifts
        /// consumed bytes out, and Flush resets it to zero.
        /// </summary>
        private int nSize;
        /// <summary>
        /// Allocated with BUFSIZE bytes on the first Receive call and reused for the life of the
        /// object.
        /// </summary>
        private byte[] pBuffer;

        public override String ToString()
        {
            return "SerialADM:" + CommPort.PortNum; 
        }


        /// <summary>
        /// Number of acks recieved during last/current serial download. Resset to 0 when new download is started.
        /// </summary>
        public int AckCount {
            // Counts acknowledgement frames whose byte 12 is 0x06, as detected in Receive;
            // GetDownloadStream resets it to zero.
            get { return downloadAcks; }
        }


        /// <summary>
        /// Set by Receive on the first NP_ALIVE while disconnected; cleared by the read thread
        /// after eight silent seconds or a failed reopen, and by doClose. Each change made in
        /// Receive or ReadThread is reported through ConnectionStateChanged.
        /// </summary>
        private bool connected=false;
        /// <summary>
        /// Indicates the connection state.
        /// </summary>
        public override bool Connected
        {
            get
            {
                return connected;
            }
        }

        /// <summary>
        /// Also makes Receive look for 13-byte acknowledgement frames at the start of the buffer.
        /// Cleared by FinishedDownload, by any NP_ALIVE, by the eight-second watchdog and by a
        /// failed port reopen.
        /// </summary>
        private bool downloading = false;
        
        /// <summary>
        /// Indicates whether a download is still in progress. 
        /// This is set to false after the xmodem transfer is completed and to true when a new download is started.
        /// </summary>
        public bool Downloading
        {
            get {
                return downloading;   
            }
        }

        public override void FinishedDownload(DownloadResult result, TimeSpan t)
        {
            // Cleared before the base call so that GetDownloadStream accepts a new download from
            // then on.
            downloading = false;
            base.FinishedDownload(result, t);
        }

        private Thread readThread;

        /// <summary>
        /// Watchdog timestamp: refreshed when the read thread starts, by each download
        /// acknowledgement frame and by each packet ExpandPacket decodes.
        /// </summary>
        private DateTime lastAckTime;

       //--------------------------------------------------------------------------

        private int downloadAcks = 0;

        ~SerialADM()
        {
            Close();
        }

        /// <summary>
        /// Creates and returns a SerialADM.
        /// </summary>
        /// <param name="matrixAddress"></param>
        /// <returns>New SerialADM object.</returns>
        static public SerialADM newAdmConnection(string matrixAddress)
        {
            // The constructor is protected, so new instances come from the base factory with this
            // type and address.
            return (SerialADM) NewAdmConnection(typeof(SerialADM), matrixAddress);
        }

        protected override void doClose()
        {
            try
            {
                // Interrupt takes effect when the read thread next sleeps or waits, such as its
                // 100 ms pause after an empty read; its handler returns and its finally block
                // closes the port. If Open never started a thread, Interrupt throws on the null
                // field and the empty catch skips the rest, including clearing connected.
                readThread.Interrupt();
                connected = false;
                // Polls every 10 ms until the thread has exited, so its finally block has closed
                // the port before doClose returns.
                while (readThread != null && readThread.IsAlive)
                    Thread.Sleep(10);
                
            }
            catch { }
        }

        protected SerialADM(string matrixAddress) : base(matrixAddress)
        {
            CommPort = new CommPort();
        }

        /// <summary>
        /// Opens the port.  Doesn't look at the type, but instead sends a poll to find
        /// out what is on it.
        /// </summary>
        /// <param name="address">
        /// syntax: comN:baud
        ///    where N is 0 to 15 are comports 
        ///    
        ///                        
        /// </param>
        /// <returns>Always false; the connection state is reported once the frame answers</returns>

        public override bool Open(string address)
        {
            // Tears down any previous connection before the new address is parsed.
            Close();
            int port = 0;
            int baud = 9600;
            // parse address.
            if (address.Length < 4)
                throw new TelleraInvalidParameterException("Serial address too short");
            if (address.Substring(0, 3).ToLower() != "com")
                throw new TelleraInvalidParameterException("Must start with 'com'");

            try
            {
                // Example: "com3:19200" gives baud 19200 and leaves "com3", so port is 3; "COM12"
                // has no colon, keeps the default 9600 and gives port 12.
                int position = address.IndexOf(':');
                if (position >= 0)
                {
                    baud = Convert.ToInt32(address.Substring(position + 1));
                    address = address.Substring(0, position);
                }
                port = Convert.ToInt32(address.Substring(3));
            }
            catch
            {
                // Any conversion failure, such as "comX" or an empty baud after the colon, is
                // reported as this one syntax error.
                throw new TelleraInvalidParameterException("Syntax - comX:baud or ComX");
            }
            if (port < 0 || port > 15)
                throw new TelleraInvalidParameterException("Com port out of range");
            // Only the sixteen rates listed pass on to Open(int, int); any other value throws.
            switch (baud)
            {
                case 300:
                case 600:
                case 900:
                case 1200:
                case 1800:
                case 2400:
                case 3600:
                case 4800:
                case 7200:
                case 9600:
                case 14400:
                case 19200:
                case 28800:
                case 38400:
                case 57600:
                case 115200:
                    return Open(port, baud);
                default:
                    throw new TelleraInvalidParameterException("Baud rate must be multiple of 300");
            }
        }


        /// <summary>
        /// Opens the port.  Doesn't look at the type, but instead sends a poll to find out what is on it.
        /// </summary>
        /// <param name="port">Port number</param>
        /// <param name="speed">Port Rate</param>
        /// <returns>Always false; the connection state is reported once the frame answers</returns>
        //---------------------------------------------------------------------

        public bool Open(int port, int speed)
        {
            Close();
            // Settings are applied before CommPort.Open; the parity, stop bit and read timeout
            // codes are passed to CommPort as they stand.
            CommPort.PortNum = port;
            CommPort.BaudRate = speed;
            CommPort.ByteSize = 8;
            CommPort.Parity = 2;
            CommPort.StopBits = 0;
            CommPort.ReadTimeout = 2;
            try
            {
                // On failure the frame-unavailable message is broadcast and no read thread is
                // started.
                CommPort.Open();
            }
            catch
            {
                RaiseBroadcastMessage(0, 100, "-------- Frame not available. -------");
                return false;
            }

            // A background thread does not keep the process running; from here on it owns all
            // receive-side parsing.
            readThread = new Thread(new ThreadStart(ReadThread));
            readThread.Name = "SerialADM Read";
            readThread.IsBackground = true;
            readThread.Start();

            Thread.Sleep(300);

            // Poll the network with ALIVE announcement.  This might find other ADMs out there.
            ADMPacket RegPacket = new ADMPacket();
            // The reply template is a fresh ADMPacket, so addresses, CIDs and AckNumber come from
            // its default values; if the frame answers with NP_ALIVE, Receive replies with
            // NP_CONNECT and sets connected.
            lReplyPacket(RegPacket, ADMPacket.Type.NP_ALIVE);
            RaiseBroadcastMessage(0, 100, "-------- Connecting to Frame. -------");
            // The connection state arrives later through ConnectionStateChanged, called from the
            // read thread.
            return false;
        }



        /// <summary>
        /// Reads one byte per call and hands each to Receive, checking the eight-second watchdog
        /// after every read. The thread ends on interrupt or when the port cannot be reopened, and
        /// the finally block closes the port on every exit.
        /// </summary>
        private void ReadThread()
        {
            lastAckTime = DateTime.Now;

            try
            {
                while (true)
                {
                    try
                    {
                        byte[] buffer = CommPort.Read(1);
                        
                        // Example: with the last packet at t = 0, the first read that returns
                        // after t = 8 s drops the connection; the check runs only after Read
                        // returns, so its timing also depends on the port's read timeout.
                        if (lastAckTime.AddSeconds(8) < DateTime.Now && connected)
                        {
                            downloading = false;
                            connected = false;
                            ConnectionStateChanged(connected);
                        }

                        // Null retries at once; an empty array means the read timed out and the
                        // thread pauses 100 ms, which is also where an Interrupt from doClose can
                        // land.
                        if (buffer == null)
                            continue;
                        if (buffer.Length < 1)
                            Thread.Sleep(100);
                        else
                            Receive(buffer[0]);
                    }
                    catch (ThreadInterruptedException)
                    {
                        return;
                    }
                    catch (Exception e)
                    {
                        // Any other failure discards the partly received frame, then the port is
                        // closed and reopened; the loop continues only if reopening works.
                        Flush();
                        BackEnd.LogError("Comm Port exception, closing and restarting...");
                        BackEnd.LogError(e);
                        CommPort.Close();
                        try
                        {
                            CommPort.Open();
                        }
                        catch (Exception ce)
                        {
                            BackEnd.LogError("Comm Port not available...");
                            BackEnd.LogError(ce);
                            downloading = false;
                            if (connected)
                            {
                                connected = false;
                                ConnectionStateChanged(connected);
                            }
                            return;
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // Runs on every exit, including the return after an interrupt.
                CommPort.Close();
            }
        }

             /// <summary>
             /// Drops every buffered byte, including any complete frames behind the current one,
             /// and zeroes the static count shared by all instances.
             /// </summary>
             private void Flush()
        {
            nSize  = 0;
            count  = 0;
        }


        private static int count = 0;

        /// <summary>
        /// Appends one byte and decodes at most one frame per call, rescanning the buffer from its
        /// start each time. A second complete frame already buffered is decoded only when the next
        /// byte arrives.
        /// </summary>
        private void Receive(byte singleByte)
        {
            if (pBuffer == null)
                    pBuffer = new byte[BUFSIZE];
            // When full (nSize == 2000) everything is flushed and the new byte becomes byte 0.
            if (nSize < 0 || nSize >= pBuffer.Length)
                Flush();
            pBuffer[nSize] = singleByte;

            nSize++;

            if (nSize  == 0)
                return;

            int nBytesProcessed = 0;
            // Because bytes arrive one at a time, this test first succeeds when nSize reaches
            // exactly 13; the frame counts as an ack only if byte 12 is 0x06, but it is removed
            // either way.
            if (downloading && nSize >= 13 && pBuffer[0]==0x10 && pBuffer[1]==0x02 && pBuffer[5]==0x09 && pBuffer[6]==0x06)
            {
                // Ack or Nak received.
                if (pBuffer[12] == 0x06)
                {
                    downloadAcks++;
                    lastAckTime = DateTime.Now;
                }

                // remove it so it doesn't mess up later parser...

                for (int i = 13; i < nSize; ++i)
                    pBuffer[i - 13] = pBuffer[i];
                nSize -= 13;
            }

            // Process byte array looking for 0xFD
            int n = 0;
            // n walks the buffer and nBytesProcessed counts bytes consumed. A 0xFC consumes itself
            // and, through the step at the bottom, the following byte, so an escaped 0xFD is never
            // taken as the end; when that following byte is not a marker it is a run count and one
            // more byte is consumed for the value. Example: 41 FC FD 42 FD reaches the terminator
            // at index 4 and passes 5 bytes on.
            while (nBytesProcessed < nSize)
            {
                if (pBuffer[n] == 0xFD)
                {
                    nBytesProcessed++;
                    // Copy all the data up to and including this 0xFD into
                    // a ByteArray and call ExpandPacket().
                    ADMPacket RecvPacket = ExpandPacket(pBuffer, nBytesProcessed);
                    // An undecodable frame flushes the whole buffer, including bytes received
                    // after it.
                    if (RecvPacket == null)
                    {
                        Flush();
                        return;
                    }
                    lastAckTime  = DateTime.Now;
                    switch (RecvPacket.PacketType)
                    {
                        // ignore messages.

                        case ADMPacket.Type.NP_NACK:
                            break;

                        // outgoing ACK and NAK are not outstanding anymore

                        case ADMPacket.Type.NP_ACK:				// target acknowledges receipt of message (for single status messages?)
                            // An ACK clears the flag only when its AckNumber matches
                            // TransmittedSequence; other ACKs change nothing.
                            if (ClientData.AckOutStanding && RecvPacket.AckNumber == ClientData.TransmittedSequence)
                                ClientData.AckOutStanding = false;
                            break;

                        //
                        // Incoming Flow control messages
                        //            
                        case ADMPacket.Type.NP_XOFF:
                            lProcessControlStatus(RecvPacket, ADMPacket.Type.NP_XOFF);
                            break;
                        case ADMPacket.Type.NP_XON:
                            lProcessControlStatus(RecvPacket, ADMPacket.Type.NP_XON);
                            break;


                        case ADMPacket.Type.NP_CANCEL:
                            ClientData.ReceiveMessageLost = true;
                            break;
                        //
                        // Receive Packets
                        //
                        case ADMPacket.Type.NP_A_USERDATA:
                        // Both user data types go up through ReceiveMessage; only NP_A_USERDATA is
                        // answered, with an NP_ACK whose AckNumber is the received sequence
                        // number.
                        case ADMPacket.Type.NP_USERDATA:
                            ReceiveMessage(RecvPacket.PacketData);
                            if (RecvPacket.PacketType == ADMPacket.Type.NP_A_USERDATA)
                                lReplyPacket(RecvPacket, ADMPacket.Type.NP_ACK);
                            break;

                        // Connection Control (That we care about)
                        //
                        case ADMPacket.Type.NP_ALIVE:
                            // lProcessControlStatus changes no flags for NP_ALIVE beyond its CID
                            // test. Every ALIVE is answered and ends any download in progress, and
                            // while disconnected it also triggers NP_CONNECT and the connected
                            // state change.
                            lProcessControlStatus(RecvPacket, ADMPacket.Type.NP_ALIVE);
                            lReplyPacket(RecvPacket, ADMPacket.Type.NP_ALIVE); // respond

                            // need to establish connection.
                            if(downloading) downloading = false; // Wait till another command if it's reinitialize, then quit...
                            if (!connected)
                            {
                                lReplyPacket(RecvPacket, ADMPacket.Type.NP_CONNECT);
                                connected = true;
                                ConnectionStateChanged(connected);
                            }

                            break;

                        // Connection Control (That others might care about)
                        //
                        case ADMPacket.Type.NP_RU_THERE:
                        case ADMPacket.Type.NP_WHO:
                            lReplyPacket(RecvPacket, ADMPacket.Type.NP_ALIVE); // respond as in alive...
                            break;

                        // other end is saying he's there.
                        case ADMPacket.Type.NP_CONNECT:
                            lReplyPacket(RecvPacket, ADMPacket.Type.NP_ACK); // acknowledge
                            break;
                            // ignore other stuff

                    }
                    // Bytes after the terminator slide to the front so the next call rescans from
                    // index 0.
                    if (nBytesProcessed < nSize)
                    {
                        for (int source = nBytesProcessed, dest = 0, I = 0;
                            I < nSize - nBytesProcessed;
                            I++)
                        {
                            pBuffer[dest++] = pBuffer[source++];
                        }
                    }
                    nSize -= nBytesProcessed;
                    break;
                }
                if (pBuffer[n] == 0xFC)
                {
                    nBytesProcessed++;
                    n++;
                    if (n < nSize && pBuffer[n] != 0xFD && pBuffer[n] != 0xFC &&	pBuffer[n] != 0xFB)
                    {
                        nBytesProcessed++;
                        n++;
                    }
                }
                nBytesProcessed++;
                n++;
            }
        }


        /// <summary>
        /// Decodes one frame from the start of pBuffer, stopping at the first unescaped 0xFD, which
        /// Receive has already found. Returns null when the decoded length would pass 950 bytes or
        /// when ADMPacket rejects the bytes. Example: 41 FC 03 42 FB FD decodes to 41 42 42 42 10.
        /// </summary>
        private ADMPacket ExpandPacket(byte[] pBuffer, int SquishedLength)
        {
            // copy data from pBuffer into local buffer expanding
            //  0xFC, 0xFB = 0xFB
            //  0xFC, 0xFC = 0xFC
            //  0xFC, 0xFD = 0xFD
            //  0xFC, count, value = count copies of value
            //  0xFB = 0x10

            int Dest = 0;
            int TotalCount = 0;

            ArrayList PacketData = new ArrayList();

            while (pBuffer[Dest] != 0xfd)
            {
                // Checked before each token, so a frame already holding 950 decoded bytes is
                // rejected at its next token.
                if (TotalCount >= 950)
                    return null;

                switch (pBuffer[Dest])
                {
                    case 0xFC:
                        switch (pBuffer[++Dest])
                        {
                            case 0xFB:
                            case 0xFC:
                            case 0xFD:
                                PacketData.Add(pBuffer[Dest++]);
                                TotalCount++;
                                break;
                            default:
                                // A whole run is checked first: with 948 bytes decoded, FC 05 xx
                                // gives 953 and returns null; a count of 0 adds nothing but still
                                // consumes both bytes.
                                if (TotalCount + pBuffer[Dest] > 950)
                                    return null;
                                for (int i = 0; i < pBuffer[Dest]; i++)
                                    PacketData.Add(pBuffer[Dest+1]);
                                TotalCount += pBuffer[Dest];
                                Dest += 2;
                                break;
                        }
                        break;
                    case 0xFB:
                        PacketData.Add((byte)0x10);
                        TotalCount++;
                        Dest++;
                        break;
                    default:
                        PacketData.Add(pBuffer[Dest++]);
                        TotalCount++;
                        break;
                }
            }

            if (TotalCount != PacketData.Count)
                throw new System.Exception("OOPS");


            byte[] pNetBuffer = new byte[TotalCount];
            PacketData.CopyTo(pNetBuffer);

            try
            {
                // Any constructor exception becomes null, which makes Receive flush its buffer.
                return new ADMPacket(pNetBuffer, 0);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Builds a reply that swaps source and destination addresses and CIDs, acknowledges the
        /// received SequenceNumber and carries sequence 0; payload is copied only when replying
        /// with NP_USERDATA. The write happens synchronously through lNetTransmit.
        /// </summary>
        private void lReplyPacket(ADMPacket RecvPacket, ADMPacket.Type type)
        {
            ADMPacket ReplyPacket = new ADMPacket();
            if (type == ADMPacket.Type.NP_USERDATA)
                ReplyPacket.PacketData = RecvPacket.PacketData;
            ReplyPacket.DestinationAddress = RecvPacket.SourceAddress;
            ReplyPacket.SourceAddress = RecvPacket.DestinationAddress;
            ReplyPacket.DestinationCID = RecvPacket.SourceCID;
            ReplyPacket.SourceCID = RecvPacket.DestinationCID;
            ReplyPacket.AckNumber = RecvPacket.SequenceNumber;
            ReplyPacket.SequenceNumber = 0;

            ReplyPacket.PacketType = type;
            lNetTransmit(ReplyPacket);
        }


        /// <summary>
        /// Only XOFF and XON change flags: XOFF sets TransmitXOff and clears TransmitXOn, and XON
        /// does the reverse. A destination CID of 0xFF counts as 0, and only CIDs 0 and 1 are
        /// processed, so CID 2 is ignored.
        /// </summary>
        private static void lProcessControlStatus(ADMPacket lpPacket, ADMPacket.Type type)
        {
            uint DestCID = lpPacket.DestinationCID;

            if (DestCID == 0xff)
                DestCID = 0;

            if (DestCID > 1)
                return;

            switch (type)
            {
                case ADMPacket.Type.NP_XOFF:
                    ClientData.TransmitXOff = true;
                    ClientData.TransmitXOn = false;
                    break;
                case ADMPacket.Type.NP_XON:
                    ClientData.TransmitXOn = true;
                    ClientData.TransmitXOff = false;
                    break;
            }
        }


        /// <summary>
        /// Wraps outgoing data as an acknowledged user-data packet from CID 0 to CID 1 at the fixed
        /// destination address, then writes it on the caller's thread.
        /// </summary>
        protected override void SendMessage(byte[] MessageData)
        {
            ADMPacket TransmitPacket = new ADMPacket();

            TransmitPacket.PacketType = ADMPacket.Type.NP_A_USERDATA;
            TransmitPacket.DestinationAddress = "000.000.000.000";
            TransmitPacket.DestinationCID = 1;
            TransmitPacket.SourceCID = 0;
            TransmitPacket.PacketData = MessageData;

            lNetTransmit(TransmitPacket);
        }


        /// <summary>
        /// Stamps XCode and ProtocolVersion on every packet, serializes it and writes it before
        /// classifying the type. The return value only reports whether the type expects an
        /// acknowledgement; ClientData is not changed here.
        /// </summary>
        private NetResult lNetTransmit(ADMPacket Transmit)
        {
            Transmit.XCode = 0xfe;
            Transmit.ProtocolVersion = 0xa;

            byte[] pBuffer = Transmit.Serialize();

            CommPort.Write(pBuffer);
            // For example NP_ALIVE returns NET_OK, while NP_A_USERDATA and NP_CONNECT fall to the
            // default.
            switch (Transmit.PacketType)
            {
                case ADMPacket.Type.NP_TEST:
                case ADMPacket.Type.NP_ACK:
                case ADMPacket.Type.NP_USERDATA:
                case ADMPacket.Type.NP_ALIVE:
                case ADMPacket.Type.NP_WHO:
                case ADMPacket.Type.NP_XOFF:
                case ADMPacket.Type.NP_XON:
                case ADMPacket.Type.NP_CANCEL:
                    break;
                default:
                    // Put outstanding flag on in every case but these!!!
                    return NetResult.NET_ERR_ACKOUTSTANDING;
            }
            return NetResult.NET_OK;
        }

        // Serial XMODEM

        protected override ADMConnection.DownloadStream GetDownloadStream()
        {
            // One download at a time; the flag is set only after the stream is built, so a
            // constructor exception leaves it false. The ack counter restarts at zero.
            if (downloading)
                throw new ADMException("Cannot start download while download in progress");
            
            DownloadStream stream = new SerialDownloadStream(this, CommPort);
            downloadAcks = 0;
            downloading = true;
            return stream;
        }


        // Types are  hdr, pca, src, noc, wbt, etc.
        protected override Stream WrapDownloadStream(DownloadStream stream, string Tag)
        {
            return new SRecord.SRecordStream(stream, Tag, 100);
        }

        /// <summary>
        /// Base file name plus a trailing dot; SendConfiguration appends each extension to it.
        /// </summary>
        private string path;

        /// <summary>
        /// Example: "cfg" reads cfg.pca, cfg.ADD and one file per slot named by the first three
        /// letters of its Slot name, then sends the image; the whole send runs on the calling
        /// thread.
        /// </summary>
        public void Download(string File)
        {
            path = File + ".";
            SendConfiguration();
        }

        /// <summary>
        /// Builds one S-record image: index -1 reads the ADD file at base offset 0, and each slot 0
        /// to 31 reads its 32-bit base offset from the pca file in order, then its own data file.
        /// Data is split into 100-byte chunks written as S2 records at base plus running offset,
        /// and every chunk is also summed as big-endian 16-bit words. The first chunk of slot 27 is
        /// held back, patched with the grand total in bytes 32 to 35, and written after all others,
        /// followed by an S9 record.
        /// </summary>
        private void SendConfiguration()
        {
            OldSRecord.SRecord src = new OldSRecord.SRecord("HDR");
            using FileStream fs = File.OpenRead(path + "pca");
            BinaryReader pcaReader = new BinaryReader(fs);
            // Read the defaults
            UInt64 powerSum = 0;
            Byte[] pca32Next = null;
            UInt32 pca32NextAdd = 0;
            for (int slotIndex = -1; slotIndex < 32; slotIndex++)
            {
                UInt32 pcaSum = 0;
                string tag = "ADD";
                UInt32 vOffsetNext = 0;
                UInt32 vOffset = 0;
                if (slotIndex >= 0)
                {
                    // Substring(0, 3) throws if a Slot name is shorter than three characters.
                    tag = ((Slot)slotIndex).ToString().Substring(0, 3);
                    // BinaryReader reads little-endian, so the pca file holds 32 consecutive
                    // little-endian offsets.
                    vOffsetNext = pcaReader.ReadUInt32();
                    Byte[] OffsetNext = new byte[3];
                    int pos = 0;
                    OldSRecord.SRecord.ConvertNumberInto(vOffsetNext, OldSRecord.SRecord.FieldSize.ADDRESS, OffsetNext, ref pos);
                }
                if (slotIndex == 27)
                    pca32NextAdd = vOffsetNext;
                using FileStream pd = File.OpenRead(path + tag);
                if (pd != null)
                {
                    BinaryReader pdReader = new BinaryReader(pd);
                    while (pdReader.BaseStream.Position < pdReader.BaseStream.Length)
                    {
                        byte[] pdNext = pdReader.ReadBytes(100);
                        // An odd final chunk gets a zero pad byte: 7 bytes become 8, the last word
                        // sums as b6 << 8, and the padded chunk is what gets written.
                        if (pdNext.Length % 2 > 0)
                        {
                            byte[] temp = pdNext;
                            pdNext = new byte[pdNext.Length + 1];
                            temp.CopyTo(pdNext, 0);
                        }
                        // Example: chunk 12 34 56 78 adds 0x1234 + 0x5678 = 0x68AC; in the default
                        // unchecked context the UInt32 sum wraps on overflow.
                        for (int words = 0; words < pdNext.Length / 2; words++)
                        {
                            UInt16 val16 = pdNext[words * 2];
                            val16 <<= 8;
                            val16 |= pdNext[words * 2 + 1];
                            pcaSum += val16;
                        }
                        // Only slot 27's first chunk is held back; its later chunks are written
                        // normally and the held chunk still advances vOffset.
                        if (slotIndex == 27 && pca32Next == null)
                        {
                            pca32Next = pdNext;
                        }
                        else
                        {
                            src.AddRecord(OldSRecord.SRecord.Type.S2, pdNext, vOffsetNext + vOffset);
                        }
                        vOffset += (UInt16)pdNext.Length;
                    }
                    pd.Close();
                    powerSum += pcaSum;
                }
            }
            pcaReader.Close();
            // If slot 27 had no data or a first chunk shorter than 36 bytes, Array.Resize creates
            // or extends it with zeros so bytes 32 to 35 exist.
            if (pca32Next == null || pca32Next.Length < 36)
                Array.Resize(ref pca32Next, 36);
            // On a little-endian machine power32[0] is the lowest byte, so bytes 32 to 35 get the
            // low 32 bits big-endian: a total of 0x12345678 is stored as 12 34 56 78, and higher
            // bits are dropped.
            byte[] power32 = BitConverter.GetBytes(powerSum);
            pca32Next[32] = power32[3];
            pca32Next[33] = power32[2];
            pca32Next[34] = power32[1];
            pca32Next[35] = power32[0];
            src.AddRecord(OldSRecord.SRecord.Type.S2, pca32Next, pca32NextAdd);
            src.AddRecord(OldSRecord.SRecord.Type.S9, Encoding.ASCII.GetBytes("Hello"), 0);
            // GetDownloadStream throws if a download is already running, and only after every file
            // has been read.
            Stream stream = GetDownloadStream();
            src.Write(stream);
            stream.Close();
        }


        /// <summary>
        /// Reads up to 13 bytes, adds their number to the running total and returns how many whole
        /// 13-byte acks it covers; a total of 27 returns 2 while ackByteCount keeps all 27.
        /// </summary>
        private int ReadAck(ref int ackByteCount)
        {
            byte[] result = CommPort.Read(13);
            if (result.Length > 0)
            {
                string s = "";
                ackByteCount = ackByteCount + result.Length;
                foreach (byte b in result) s = s + " " + Convert.ToString(b, 16);
                s += "<";

            }

            return ackByteCount / 13;
        }
    }
}
