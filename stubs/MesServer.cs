// Stand-in for the MES server: on 127.0.0.1 it answers each REQUEST with the next line of a serials
// file, or an empty text once they have run out, and prints every other text it receives.
//   dotnet run stubs/MesServer.cs -- <serials file> [port]
using System.Net;
using System.Net.Sockets;

var serials = new Queue<string>(File.ReadAllLines(args[0]));
var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 10085);
listener.Start();
Console.WriteLine("Listening on " + listener.LocalEndpoint);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    using (client)
    {
        var reader = new BinaryReader(client.GetStream());
        var writer = new BinaryWriter(client.GetStream());
        try
        {
            while (true)
            {
                string text = reader.ReadString();
                if (text != "REQUEST")
                {
                    Console.WriteLine(text);
                    continue;
                }
                lock (serials)
                {
                    writer.Write(serials.Count > 0 ? serials.Dequeue() : "");
                }
            }
        }
        catch (IOException)
        {
        }
    }
}
