// Runs the frame stand-in (Frame.cs) on a serial device: dotnet run --project stubs/Frame -- DEVICE
using System;
using System.Text;
using System.Threading;

if (args.Length != 1) {
    Console.Error.WriteLine("usage: Frame DEVICE");
    return 2;
}
Stubs.Frame frame = new Stubs.Frame(args[0]);
frame.Received += packet => {
    if (packet.PacketType == Tellera.Comms.ADM.ADMPacket.Type.NP_A_USERDATA)
        Console.WriteLine("frame: user data \"" + Encoding.ASCII.GetString(packet.PacketData) + "\"");
};
frame.Downloaded += text => Console.WriteLine("frame: download received\n" + text);
Console.WriteLine("frame: listening on " + args[0]);
frame.Run(CancellationToken.None);
return 0;
