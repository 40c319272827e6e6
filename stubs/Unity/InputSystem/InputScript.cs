// Stand-in for the keyboard and mouse behind Unity's Input System (not Unity's API): a key script says which keys, buttons, moves, scrolls and text come at which Time.frameCount.
// From standard input ("-") the lines are taken as they come while the frames run, as a player's hands answer what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public static class InputScript
    {
        static List<(int frame, Action apply)> pending = new();
        static List<int> dumps = new();

        public static event Action DumpRequested;

        [ModuleInitializer]
        internal static void Register()
        {
            Engine.FrameBegin += Apply;
            Engine.FrameEnd += Dump;
        }

        public static void Load(string pathOrDash)
        {
            if (pathOrDash == "-")
            {
                new System.Threading.Thread(() =>
                {
                    for (string line; (line = Console.In.ReadLine()) != null;)
                    {
                        var commands = new List<(int, Action)>();
                        var frames = new List<int>();
                        if (line.Trim().Length > 0 && line.Trim()[0] != '#') Parse(line.Trim(), commands, frames);
                        lock (dumps) { pending = pending.Concat(commands).OrderBy(c => c.Item1).ToList(); dumps.AddRange(frames); }
                    }
                }) { IsBackground = true }.Start();
                return;
            }
            string source = pathOrDash;
            string[] lines = File.ReadAllLines(pathOrDash);
            var commands = new List<(int, Action)>();
            var frames = new List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                try { Parse(line, commands, frames); }
                catch (FormatException e) { throw new FormatException($"{source}:{i + 1}: {e.Message}: {line}"); }
            }
            pending = commands.OrderBy(c => c.Item1).ToList();
            dumps = frames;
        }

        static void Parse(string line, List<(int, Action)> commands, List<int> frames)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || !int.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out int frame)) throw new FormatException("expected '<frame> <command> ...'");
            if (words[1] == "text")
            {
                int start = line.IndexOf("text", words[0].Length, StringComparison.Ordinal) + 5;
                string text = start < line.Length ? line.Substring(start) : "";
                commands.Add((frame, () => Keyboard.current.Type(text)));
                return;
            }
            int comment = Array.FindIndex(words, w => w.StartsWith('#'));
            if (comment >= 0) words = words[..comment];
            Action apply = (words[1], words.Length) switch
            {
                ("down", 3) => SetKey(KeyNamed(words[2]), true),
                ("up", 3) => SetKey(KeyNamed(words[2]), false),
                ("mousedown", 3) => Press(Button(words[2]), true),
                ("mouseup", 3) => Press(Button(words[2]), false),
                ("mouse", 4) => Move(Mouse.current.position, new Vector2(Number(words[2]), Number(words[3]))),
                ("scroll", 3) => Move(Mouse.current.scroll, new Vector2(0f, Number(words[2])), true),
                ("dump", 2) => null,
                _ => throw new FormatException("unknown command or wrong number of arguments"),
            };
            if (apply == null) frames.Add(frame); else commands.Add((frame, apply));
        }

        static Key KeyNamed(string name) =>
            char.IsLetter(name[0]) && Enum.TryParse(name, true, out Key key) && key != Key.None ? key : throw new FormatException($"no Key named '{name}'");

        static ButtonControl Button(string name) => name switch
        {
            "left" => Mouse.current.leftButton,
            "right" => Mouse.current.rightButton,
            "middle" => Mouse.current.middleButton,
            _ => throw new FormatException($"no mouse button '{name}' (left, right, middle)"),
        };

        static float Number(string text) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new FormatException($"'{text}' is not a number");

        static Action SetKey(Key key, bool down) => () => Keyboard.current.SetKey(key, down);
        static Action Press(ButtonControl button, bool down) => () => button.Set(down);
        static Action Move(Vector2Control control, Vector2 value, bool add = false) => () => control.value = add ? control.value + value : value;

        static void Apply()
        {
            Mouse.current.scroll.value = Vector2.zero;
            int now = Time.frameCount, due = 0;
            List<(int frame, Action apply)> run;
            lock (dumps)
            {
                while (due < pending.Count && pending[due].frame <= now) due++;
                if (due == 0) return;
                run = pending.GetRange(0, due);
                pending.RemoveRange(0, due);
            }
            foreach (var command in run) command.apply();
        }

        static void Dump()
        {
            int now = Time.frameCount;
            int due;
            lock (dumps) due = dumps.RemoveAll(f => f <= now);
            if (due > 0) DumpRequested?.Invoke();
        }
    }
}
