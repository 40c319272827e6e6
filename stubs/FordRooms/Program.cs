// Stands in for the Ford rooms network (the server behind FordNetSession's room list): keeps the rooms, gives each a
// six-letter code, and starts the headless world that serves it (the player with --ford-server) on a free loopback port.
// FordRooms [--port 7780] --player <UnityPlayer.dll> [-- <more arguments for each world>]
//   GET  /rooms          {"rooms":[{code,name,players,capacity,ready,started}]}
//   POST /rooms          {"name","capacity"} -> {"code","host","port"}
//   GET  /rooms/<code>   {"code","host","port"}, or 404 when there is no such room
//   POST /rooms/<code>   {"players","started"} from the room's world (the room is ready once its world reports)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Program
{
    sealed class Room
    {
        public string Code, Name;
        public int Capacity, Players, Port;
        public bool Ready, Started;
        public Process World;
    }

    static readonly Dictionary<string, Room> rooms = new();
    static string player, server;
    static string[] worldArguments = Array.Empty<string>();

    static int Main(string[] args)
    {
        int port = 7780;
        int rest = Array.IndexOf(args, "--");
        if (rest >= 0) { worldArguments = args[(rest + 1)..]; args = args[..rest]; }
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--player") player = Path.GetFullPath(args[++i]);
        if (player == null) { Console.Error.WriteLine("usage: FordRooms [--port N] --player <UnityPlayer.dll>"); return 2; }
        var listener = new HttpListener();
        server = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(server + "/");
        listener.Start();
        Console.WriteLine($"rooms on http://127.0.0.1:{port}/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (rooms) foreach (Room room in rooms.Values) Stop(room); };
        Console.CancelKeyPress += (_, _) => { lock (rooms) foreach (Room room in rooms.Values) Stop(room); };
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { lock (rooms) Serve(context); }
            catch (Exception e) { Answer(context, 400, new JsonObject { ["error"] = e.Message }); }
        }
    }

    static void Serve(HttpListenerContext context)
    {
        string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
        bool post = context.Request.HttpMethod == "POST";
        JsonNode body = post ? JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) : null;
        if (path.Length == 1 && path[0] == "rooms" && !post)
        {
            foreach (Room gone in rooms.Values.Where(r => r.World.HasExited).ToArray()) rooms.Remove(gone.Code);
            var list = new JsonArray(rooms.Values.Select(r => (JsonNode)new JsonObject
            {
                ["code"] = r.Code, ["name"] = r.Name, ["players"] = r.Players, ["capacity"] = r.Capacity, ["ready"] = r.Ready, ["started"] = r.Started
            }).ToArray());
            Answer(context, 200, new JsonObject { ["rooms"] = list });
        }
        else if (path.Length == 1 && path[0] == "rooms")
        {
            string name = ((string)body["name"] ?? "").Trim();
            int capacity = Math.Clamp((int?)body["capacity"] ?? 8, 2, 8);
            if (name.Length == 0) { Answer(context, 400, new JsonObject { ["error"] = "the room needs a name" }); return; }
            var room = new Room { Code = NewCode(), Name = name, Capacity = capacity, Port = FreePort() };
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (string arg in new[] { player, "--scene", "FordVillage", "-batchmode", "-nographics", "--ford-server",
                "--ford-room", room.Code, "--ford-port", room.Port.ToString(), "--ford-capacity", capacity.ToString() }.Concat(worldArguments)) start.ArgumentList.Add(arg);
            start.Environment["FORD_ROOMS_SERVER"] = server;
            room.World = Process.Start(start);
            rooms[room.Code] = room;
            Console.WriteLine($"room {room.Code} '{name}' for {capacity}: world {room.World.Id} on port {room.Port}");
            Answer(context, 200, Address(room));
        }
        else if (path.Length == 2 && path[0] == "rooms" && rooms.TryGetValue(path[1].ToUpperInvariant(), out Room room) && !room.World.HasExited)
        {
            if (post)
            {
                room.Players = (int?)body["players"] ?? 0;
                room.Started = (bool?)body["started"] ?? false;
                room.Ready = true;
            }
            Answer(context, 200, Address(room));
        }
        else Answer(context, 404, new JsonObject { ["error"] = "no such room" });
    }

    static JsonObject Address(Room room) => new() { ["code"] = room.Code, ["host"] = "127.0.0.1", ["port"] = room.Port };

    static string NewCode()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = new string(Enumerable.Range(0, 6).Select(_ => letters[Random.Shared.Next(letters.Length)]).ToArray());
        while (rooms.ContainsKey(code));
        return code;
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static void Stop(Room room)
    {
        try { if (!room.World.HasExited) room.World.Kill(true); } catch (InvalidOperationException) { }
    }

    static void Answer(HttpListenerContext context, int status, JsonNode body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
