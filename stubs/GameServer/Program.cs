// Stand-in for the game's server, which can't be had here: a plain relay that speaks the protocol
// Net speaks. Messages are JSON objects, each ending at its first '}'. It prints a line for each
// message it handles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

public class GameServer
{
    const int LOGIN = 1;
    const int LOGOUT = 2;
    const int SYNC = 3;
    const int MOVE = 4;
    const int ADDPLAYER = 5;
    const int REMPLAYER = 6;

    class Client
    {
        public NetworkStream stream;
        public int id;
        public int playerType;
    }

    public readonly int port;
    readonly object gate = new object();
    // The players that have sent SYNC.
    readonly List<Client> players = new List<Client>();
    int lastId;

    static void Main(string[] args)
    {
        var server = new GameServer(args.Length > 0 ? int.Parse(args[0]) : 55555);
        Console.WriteLine("listening on 127.0.0.1:" + server.port);
        Thread.Sleep(Timeout.Infinite);
    }

    // Listens on 127.0.0.1; port 0 takes a free one.
    public GameServer(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            while (true)
            {
                TcpClient cli = listener.AcceptTcpClient();
                new Thread(() => Serve(cli)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient cli)
    {
        var me = new Client { stream = cli.GetStream() };
        var json = new StringBuilder();
        try
        {
            for (int b = me.stream.ReadByte(); b != -1; b = me.stream.ReadByte())
            {
                json.Append((char)b);
                if (b == '}')
                {
                    Handle(me, json.ToString());
                    json.Clear();
                }
            }
        }
        catch (IOException)
        {
        }
        lock (gate)
        {
            Console.WriteLine($"connection of {me.id} closed");
            Leave(me);
        }
        cli.Close();
    }

    void Handle(Client me, string json)
    {
        JsonElement msg = JsonDocument.Parse(json).RootElement;
        lock (gate)
        {
            switch (msg.GetProperty("type").GetInt32())
            {
                case LOGIN:
                    me.id = ++lastId;
                    Console.WriteLine($"LOGIN: id {me.id}");
                    Send(me, $"{{\"type\":{LOGIN},\"from\":{me.id}}}");
                    break;
                case SYNC:
                    me.playerType = msg.GetProperty("playerType").GetInt32();
                    Console.WriteLine($"SYNC from {me.id}, playerType {me.playerType}");
                    foreach (Client other in players)
                    {
                        Send(me, AddPlayer(other));
                        Send(other, AddPlayer(me));
                    }
                    players.Add(me);
                    break;
                case MOVE:
                    Console.WriteLine($"MOVE from {me.id}");
                    players.ForEach(other => { if (other != me) Send(other, json); });
                    break;
                case LOGOUT:
                    Console.WriteLine($"LOGOUT from {me.id}");
                    Leave(me);
                    break;
            }
        }
    }

    static string AddPlayer(Client player) => $"{{\"type\":{ADDPLAYER},\"from\":{player.id},\"playerType\":{player.playerType}}}";

    void Leave(Client me)
    {
        if (players.Remove(me))
        {
            players.ForEach(other => Send(other, $"{{\"type\":{REMPLAYER},\"from\":{me.id}}}"));
        }
    }

    static void Send(Client to, string json)
    {
        try
        {
            byte[] bytes = Encoding.ASCII.GetBytes(json);
            to.stream.Write(bytes, 0, bytes.Length);
        }
        catch (IOException)
        {
            // A client that is gone is dropped when its own connection ends.
        }
    }
}
