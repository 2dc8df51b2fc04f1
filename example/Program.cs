// Connects to a frame, sends a message, waits for its echo and downloads a file:
// dotnet run --project example -- PORTFORMAT ADDRESS MESSAGE [FILE]
using System;
using System.IO;
using System.Text;
using System.Threading;
using Tellera.Comms;
using Tellera.Comms.ADM;

// Exit code 2 for bad usage, 1 when no frame connects, 0 otherwise, even when no echo came.
if (args.Length < 3) {
    Console.Error.WriteLine("usage: Example PORTFORMAT ADDRESS MESSAGE [FILE]");
    return 2;
}
// CommPort.Open formats this pattern with the port number, so it is set before any port opens.
CommPort.PortNameFormat = args[0];
SerialADM adm = SerialADM.newAdmConnection(args[1]);
ManualResetEvent echoed = new ManualResetEvent(false);
adm.BroadcastMessage += (code, level, text) => Console.WriteLine("broadcast: " + text);
adm.ConnectionChanged += connected => Console.WriteLine("connected: " + connected);
adm.MessageReceived += data => {
    Console.WriteLine("received: " + Encoding.ASCII.GetString(data));
    echoed.Set();
};

adm.Open(args[1]);
// Polls up to 100 times every 100 ms, about 10 s in all.
for (int i = 0; i < 100 && !adm.Connected; i++) Thread.Sleep(100);
if (!adm.Connected) {
    Console.Error.WriteLine("no frame answered");
    adm.Close();
    return 1;
}
adm.Send(Encoding.ASCII.GetBytes(args[2]));
if (!echoed.WaitOne(5000)) Console.Error.WriteLine("no echo");
if (args.Length > 3) {
    // The tag is the file's extension without its dot: data.s19 gives s19.
    using (FileStream file = File.OpenRead(args[3]))
        adm.Download(file, Path.GetExtension(args[3]).TrimStart('.'));
}
adm.Close();
return 0;
