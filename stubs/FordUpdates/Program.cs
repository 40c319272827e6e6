// Stands in for the Ford update server (the production one behind FordRelease's address, here plain http on 127.0.0.1) and
// for the Windows build of the game that a release is made from (here the player stand-in and FordUpdater, laid out as
// 001_updater expects an install).
// FordUpdates build <player build> <updater build> <.../Bell at the Ford>   lays out an install
// FordUpdates pack <.../Bell at the Ford> <version> <root>                    writes <root>/release.zip and <root>/version.json
// FordUpdates serve <root> [--port 7795] [--rate BYTES_PER_SECOND]          serves <root>'s files, one line a request
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class Program
{
    const string Data = "Bell at the Ford 2D_Data";

    static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "build" when args.Length == 4: Build(args[1], args[2], Path.GetFullPath(args[3])); return 0;
            case "pack" when args.Length == 4: Pack(Path.GetFullPath(args[1]), args[2], Path.GetFullPath(args[3])); return 0;
            case "serve" when args.Length >= 2: return Serve(args);
        }
        Console.Error.WriteLine("usage: FordUpdates build <player build> <updater build> <.../Bell at the Ford>\n"
            + "       FordUpdates pack <.../Bell at the Ford> <version> <root>\n"
            + "       FordUpdates serve <root> [--port N] [--rate BYTES_PER_SECOND]");
        return 2;
    }

    // The player's files with the game assembly and its Resources in <name>_Data/Managed, FordUpdater.exe, the game's
    // executable (a script that starts the player on the village with its own arguments) and FordReleaseFiles.txt.
    static void Build(string player, string updater, string install)
    {
        if (Path.GetFileName(install) != "Bell at the Ford" || Directory.Exists(install)) throw new IOException("give a new folder named \"Bell at the Ford\"");
        void Copy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install, to)));
            File.Copy(from, Path.Combine(install, to));
        }
        foreach (string file in Directory.GetFiles(player, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(player, file).Replace('\\', '/');
            if (relative.StartsWith("NetcodeWeaver") || relative.EndsWith(".pdb") || relative is "UnityPlayer" or "UnityPlayer.deps.json") continue;
            Copy(file, relative == "Assembly-CSharp.dll" || relative.StartsWith("Resources/") ? $"{Data}/Managed/{relative}" : relative);
        }
        foreach (string name in new[] { "FordUpdater.dll", "FordUpdater.runtimeconfig.json", "FordUpdater.deps.json" })
            Copy(Path.Combine(updater, name), name);
        Copy(Path.Combine(updater, "FordUpdater"), "FordUpdater.exe");
        File.WriteAllText(Path.Combine(install, Data, "globalgamemanagers"), "FordVillage\n");
        string game = Path.Combine(install, "Bell at the Ford 2D.exe");
        File.WriteAllText(game, "#!/bin/sh\ncd \"$(dirname \"$0\")\" && exec dotnet UnityPlayer.dll --scene FordVillage \"$@\"\n");
        File.SetUnixFileMode(game, (UnixFileMode)0x1ED);
        var list = new StringBuilder("Ford Windows player files v1");
        foreach (string file in Directory.GetFiles(install, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            list.Append('\n').Append(Sha256Hex(File.ReadAllBytes(file))).Append('\t').Append(Path.GetRelativePath(install, file).Replace('\\', '/'));
        File.WriteAllText(Path.Combine(install, "FordReleaseFiles.txt"), list.ToString());
        Console.WriteLine($"install in {install}");
    }

    // The release archive holds the install under "Bell at the Ford/" with each file's mode; the version document offers it.
    static void Pack(string install, string version, string root)
    {
        Directory.CreateDirectory(root);
        string archive = Path.Combine(root, "release.zip");
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (string file in Directory.GetFiles(install, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(file, "Bell at the Ford/" + Path.GetRelativePath(install, file).Replace('\\', '/'))
                    .ExternalAttributes = (0x8000 | (int)File.GetUnixFileMode(file)) << 16;
        var document = new JsonObject
        {
            ["version"] = version, ["platform"] = "windows-x64", ["url"] = "release.zip",
            ["bytes"] = new FileInfo(archive).Length, ["sha256"] = Sha256Hex(File.ReadAllBytes(archive)),
        };
        File.WriteAllText(Path.Combine(root, "version.json"), document.ToJsonString());
        Console.WriteLine($"{version}: {document["bytes"]} bytes, sha256 {document["sha256"]}");
    }

    static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    static int Serve(string[] args)
    {
        string root = Path.GetFullPath(args[1]);
        int port = 7795, rate = 0;
        for (int i = 2; i + 1 < args.Length; i++)
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--rate") rate = int.Parse(args[++i]);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"updates on http://127.0.0.1:{port}/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            new Thread(() => Send(context, root, rate)).Start();
        }
    }

    // A file of the root as it is, at most `rate` bytes a second when a rate is given (a slow line).
    static void Send(HttpListenerContext context, string root, int rate)
    {
        string name = context.Request.Url.AbsolutePath.TrimStart('/'), file = Path.Combine(root, name);
        string request = $"{context.Request.HttpMethod} /{name}";
        if (context.Request.HttpMethod != "GET" || name.Length == 0 || name.Contains('/') || name.Contains('\\') || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            Log($"{request} 404");
            return;
        }
        byte[] data = File.ReadAllBytes(file);
        long sent = 0;
        try
        {
            context.Response.ContentLength64 = data.Length;
            while (sent < data.Length)
            {
                int count = (int)Math.Min(data.Length - sent, rate > 0 ? Math.Max(1, rate / 10) : 64 * 1024);
                context.Response.OutputStream.Write(data, (int)sent, count);
                sent += count;
                if (rate > 0) Thread.Sleep(100);
            }
            context.Response.Close();
            Log($"{request} 200, {data.Length} bytes");
        }
        catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
        {
            Log($"{request} cut off after {sent} of {data.Length} bytes");
        }
    }

    static void Log(string line)
    {
        lock (typeof(Program)) { Console.WriteLine(line); Console.Out.Flush(); }
    }
}
