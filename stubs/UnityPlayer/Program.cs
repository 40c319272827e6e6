// Stand-in for Unity's player (UnityPlayer): the host's part of starting the game and no more.
// UnityPlayer --scene <name> [--frames N] [--keys <file|->] [--dump-at N] [anything the scripts read]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

static class Program
{
    static int Main(string[] args)
    {
        string scene = null, keys = null;
        int frames = 0, dumpAt = -1;
        for (int i = 0; i + 1 < args.Length; i++)
            switch (args[i])
            {
                case "--scene": scene = args[++i]; break;
                case "--keys": keys = args[++i]; break;
                case "--frames": frames = int.Parse(args[++i]); break;
                case "--dump-at": dumpAt = int.Parse(args[++i]); break;
            }
        if (scene == null)
        {
            Console.Error.WriteLine("usage: UnityPlayer --scene <name> [--frames N] [--keys <file|->] [--dump-at N] [script arguments]");
            return 2;
        }

        // A player build keeps the game's assemblies in <name>_Data/Managed beside the player, as Unity's player does.
        AssemblyLoadContext.Default.Resolving += (context, name) => Directory.GetDirectories(AppContext.BaseDirectory, "*_Data")
            .Select(data => Path.Combine(data, "Managed", name.Name + ".dll")).Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();
        Assembly game = Assembly.Load("Assembly-CSharp");
        Engine.ResourceRoots.Add(Path.Combine(Path.GetDirectoryName(game.Location), "Resources"));
        // Scenes are code: each static class of namespace Scenes builds one scene, named after the class.
        foreach (Type type in game.GetTypes())
            if (type.Namespace == "Scenes" && type.GetMethod("Build") is MethodInfo build)
                Engine.RegisterScene(type.Name, build.CreateDelegate<Action>());
        if (keys != null) InputScript.Load(keys);
        InputScript.DumpRequested += Engine.DumpScene;
        // --realtime: frames keep to the clock (a frame's time has passed before the next starts), as a player's do.
        if (Array.IndexOf(args, "--realtime") >= 0)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Engine.FrameEnd += () =>
            {
                double ahead = Time.realtimeSinceStartupAsDouble - clock.Elapsed.TotalSeconds;
                if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
            };
        }
        Engine.FrameEnd += () => { if (Time.frameCount == dumpAt) Engine.DumpScene(); };
        Engine.Boot(game, scene);
        return Engine.Run(frames);
    }
}
