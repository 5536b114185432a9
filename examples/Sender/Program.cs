using System;
using System.Threading;
using ElreRo.Common.Comunication;
using ElreRo.Hub.Comunication;

/// <summary>
/// A GUI-side sender: connects to the running hub with the project's own SgClient, sends one
/// envelope and prints every envelope that comes back.
/// Usage: mono Sender.exe &lt;receiver station&gt; &lt;message type&gt; [JSON data] [seconds to listen, 10]
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Sender.exe <receiver station> <message type> [JSON data] [seconds]");
            return 1;
        }
        var client = new SgClient();
        client.EnvelopeReceived += (s, e) =>
            Console.WriteLine($"{e.Sender} -> {e.Receiver} {e.Type} [{e.StationStatus}] {e.Text} {e.SerializedData}");
        SgClient.SendEnvelope(new Envelope
        {
            Sender = Station.UI,
            Receiver = (Station)Enum.Parse(typeof(Station), args[0]),
            Type = (MessageType)Enum.Parse(typeof(MessageType), args[1]),
            SerializedData = args.Length > 2 ? args[2] : null
        });
        Thread.Sleep(1000 * (args.Length > 3 ? int.Parse(args[3]) : 10));
        return 0;
    }
}
