// Stands in for the arena's lobby HTTP API (the address LobbyClientSettings names): rooms kept in memory, each served by a
// game server it starts on this machine (the player on the match scene, in batch mode, with ACTOR_GAME_SERVER), Starting
// until that server listens, then Ready. Join tickets and resume credentials are 002's, signed with ACTOR_JOIN_SECRET (the
// game servers get the same secret; a random one when it is unset). A seat the game server logs as connected is not resumed.
// ArenaLobby --player <UnityPlayer.dll> [--port 5080] [--host 127.0.0.1] [--scene MainHallMultiplayer] [--max-rooms 8]
//   GET  /api/v1/lobbies               {lobbies:[LobbyInfo]}
//   GET  /api/v1/lobbies/CODE          LobbyInfo
//   POST /api/v1/lobbies               {displayName, gameMode, maxPlayers, gameVersion, protocolVersion} -> LobbyInfo
//   POST /api/v1/lobbies/CODE/join     {playerName, gameVersion, protocolVersion} -> JoinInfo
//   POST /api/v1/lobbies/CODE/resume   {resumeCredential, gameVersion, protocolVersion} -> JoinInfo
//   errors: {error:{code, message}}
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Actor.Contracts;

static class Program
{
    sealed class Room
    {
        public string Id, Code, Name, Mode, GameVersion, ProtocolVersion, Created, Status = "Starting";
        public int Capacity, Port;
        public readonly HashSet<string> Players = new();
        public readonly HashSet<string> Seated = new();
        public Process Server;
    }

    sealed class Refusal : Exception
    {
        public readonly int Status; public readonly string Code;
        public Refusal(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    static readonly Dictionary<string, Room> rooms = new();
    static readonly JsonSerializerOptions fields = new() { IncludeFields = true };
    static string player, host = "127.0.0.1", scene = "MainHallMultiplayer", secretText;
    static byte[] secret;
    static int maxRooms = 8;

    static int Main(string[] args)
    {
        int port = 5080;
        for (int i = 0; i + 1 < args.Length; i++)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--player": player = Path.GetFullPath(args[++i]); break;
                case "--host": host = args[++i]; break;
                case "--scene": scene = args[++i]; break;
                case "--max-rooms": maxRooms = int.Parse(args[++i]); break;
            }
        if (player == null) { Console.Error.WriteLine("usage: ArenaLobby --player <UnityPlayer.dll> [--port 5080] [--host 127.0.0.1] [--scene NAME] [--max-rooms N]"); return 2; }
        secretText = Environment.GetEnvironmentVariable("ACTOR_JOIN_SECRET") is { Length: > 0 } set ? set : Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        secret = SHA256.HashData(Encoding.UTF8.GetBytes(secretText));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        listener.Start();
        Console.WriteLine($"lobby on http://{host}:{port}/");
        using var terminated = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => StopAll());
        Console.CancelKeyPress += (_, _) => StopAll();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { lock (rooms) Serve(context); }
            catch (Refusal r) { Answer(context, r.Status, Error(r.Code, r.Message)); }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException) { Answer(context, 400, Error("invalid_request", "The request is not valid.")); }
        }
    }

    static void StopAll() { lock (rooms) foreach (Room room in rooms.Values) try { if (!room.Server.HasExited) room.Server.Kill(true); } catch (InvalidOperationException) { } }

    static void Serve(HttpListenerContext context)
    {
        string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
        if (path.Length < 3 || path[0] != "api" || path[1] != "v1" || path[2] != "lobbies") throw new Refusal(404, "not_found", "No such API.");
        bool post = context.Request.HttpMethod == "POST";
        JsonNode body = post ? JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) : null;
        foreach (Room gone in rooms.Values.Where(r => r.Server.HasExited).ToArray()) rooms.Remove(gone.Code);
        if (path.Length == 3 && !post) Answer(context, 200, new JsonObject { ["lobbies"] = new JsonArray(rooms.Values.Select(Info).ToArray()) });
        else if (path.Length == 3) Answer(context, 200, Info(Create(body)));
        else
        {
            if (!rooms.TryGetValue(path[3].Trim().ToUpperInvariant(), out Room room)) throw new Refusal(404, "lobby_not_found", "No room has the code " + path[3] + ".");
            if (path.Length == 4 && !post) Answer(context, 200, Info(room));
            else if (path.Length == 5 && path[4] == "join" && post) Answer(context, 200, Join(room, body));
            else if (path.Length == 5 && path[4] == "resume" && post) Answer(context, 200, Resume(room, body));
            else throw new Refusal(404, "not_found", "No such API.");
        }
    }

    static Room Create(JsonNode body)
    {
        string name = ((string)body["displayName"] ?? "").Trim(), mode = (string)body["gameMode"];
        int capacity = (int?)body["maxPlayers"] ?? 0;
        if (name.Length == 0 || name.Length > 48) throw new Refusal(400, "invalid_display_name", "Give the room a name of up to 48 characters.");
        if (mode == "SocialDeduction" ? capacity < 4 || capacity > 6 : mode == "Sandbox" ? capacity < 2 || capacity > 8 : true)
            throw new Refusal(400, "invalid_capacity", "Social Deduction rooms take 4–6 players, Sandbox rooms up to 8.");
        if (rooms.Count >= maxRooms) throw new Refusal(503, "server_capacity_reached", "All game servers are busy. Try again shortly.");
        var room = new Room
        {
            Id = Guid.NewGuid().ToString("N"), Code = NewCode(), Name = name, Mode = mode, Capacity = capacity, Port = FreePort(),
            GameVersion = (string)body["gameVersion"], ProtocolVersion = (string)body["protocolVersion"], Created = DateTimeOffset.UtcNow.ToString("O")
        };
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string arg in new[] { player, "--scene", scene, "-batchmode", "-nographics" }) start.ArgumentList.Add(arg);
        start.Environment["ACTOR_GAME_SERVER"] = new JsonObject { ["lobbyId"] = room.Id, ["roomCode"] = room.Code, ["host"] = host, ["gameMode"] = mode, ["port"] = room.Port, ["maxPlayers"] = capacity }.ToJsonString();
        start.Environment["ACTOR_JOIN_SECRET"] = secretText;
        room.Server = Process.Start(start);
        room.Server.OutputDataReceived += (_, line) =>
        {
            if (line.Data == null) return;
            Console.WriteLine($"[{room.Code}] {line.Data}");
            if (line.Data.Contains("ACTOR_GAME_SERVER listening")) lock (rooms) room.Status = "Ready";
            string[] seat = line.Data.Split(' ');
            if (seat.Length >= 4 && seat[^4].EndsWith("ACTOR_GAME_SERVER") && seat[^3] == "seat")
                lock (rooms) { if (seat[^2] == "connected") room.Seated.Add(seat[^1]); else room.Seated.Remove(seat[^1]); }
        };
        room.Server.BeginOutputReadLine();
        rooms[room.Code] = room;
        Console.WriteLine($"room {room.Code} '{name}' ({mode}, {capacity}): game server {room.Server.Id} on port {room.Port}");
        return room;
    }

    static JsonObject Join(Room room, JsonNode body)
    {
        string name = (string)body["playerName"] ?? "";
        if (!JoinTicketCodec.IsPlayerNameValid(name)) throw new Refusal(400, "invalid_player_name", "Player names take 2–24 letters, numbers, spaces, dots, underscores or hyphens.");
        Versions(room, body);
        if (room.Status != "Ready") throw new Refusal(409, "lobby_not_ready", "Room " + room.Code + " is still starting.");
        if (!room.Players.Contains(name) && room.Players.Count >= room.Capacity) throw new Refusal(409, "lobby_full", "Room " + room.Code + " is full.");
        room.Players.Add(name);
        return Admission(room, new JoinTicketClaims { playerName = name, actorId = Guid.NewGuid().ToString("N"), connectionGeneration = 1, resumeCredentialId = "" }, false);
    }

    static JsonObject Resume(Room room, JsonNode body)
    {
        Versions(room, body);
        if (!ResumeCredentialCodec.TryVerify((string)body["resumeCredential"], secret, out string json) ||
            JsonSerializer.Deserialize<ResumeCredentialClaims>(json, fields) is not { } claims ||
            !ResumeCredentialCodec.ClaimsMatch(claims, room.Id, room.GameVersion, room.ProtocolVersion, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            throw new Refusal(403, "resume_unavailable", "The reconnect credential is no longer valid.");
        if (room.Seated.Contains(claims.actorId)) throw new Refusal(409, "seat_connected", "This player is still connected to the room.");
        return Admission(room, new JoinTicketClaims { playerName = claims.playerName, actorId = claims.actorId, connectionGeneration = claims.generation + 1,
            resume = true, resumeGeneration = claims.generation, resumeCredentialId = claims.credentialId }, true);
    }

    static void Versions(Room room, JsonNode body)
    {
        if ((string)body["gameVersion"] != room.GameVersion || (string)body["protocolVersion"] != room.ProtocolVersion)
            throw new Refusal(409, "version_mismatch", "This room runs another version of the game.");
    }

    // The join ticket: the claims signed with 002's JoinTicketCodec, valid for a minute.
    static JsonObject Admission(Room room, JoinTicketClaims claims, bool resume)
    {
        long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60;
        claims.lobbyId = room.Id; claims.gameVersion = room.GameVersion; claims.protocolVersion = room.ProtocolVersion;
        claims.expiresAt = expires; claims.nonce = Guid.NewGuid().ToString("N");
        return new JsonObject
        {
            ["lobbyId"] = room.Id, ["roomCode"] = room.Code, ["host"] = host, ["port"] = room.Port, ["gameMode"] = room.Mode, ["resume"] = resume,
            ["joinTicket"] = JoinTicketCodec.Sign(JsonSerializer.Serialize(claims, fields), secret),
            ["expiresAt"] = DateTimeOffset.FromUnixTimeSeconds(expires).ToString("O")
        };
    }

    static JsonNode Info(Room room) => new JsonObject
    {
        ["lobbyId"] = room.Id, ["roomCode"] = room.Code, ["displayName"] = room.Name, ["status"] = room.Status, ["createdAt"] = room.Created,
        ["gameVersion"] = room.GameVersion, ["protocolVersion"] = room.ProtocolVersion, ["publicHost"] = host, ["gameMode"] = room.Mode,
        ["gamePort"] = room.Port, ["currentPlayers"] = room.Players.Count, ["maxPlayers"] = room.Capacity
    };

    static JsonObject Error(string code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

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

    static void Answer(HttpListenerContext context, int status, JsonNode body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
