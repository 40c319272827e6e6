// The village scene (Unity keeps it as FordVillage.unity; here the scene is code the player runs): the camera and the
// GameObject with FordVillage and FordFlatVillage, its inspector fields set from Resources/FordVillage (the layout, the
// rune clearings and the drawings with their motions; the art is blank placeholder pictures of the drawings' sizes).
using System;
using System.Collections.Generic;
using System.Globalization;
using Actor.Presentation;
using UnityEngine;
using Village = Actor.Presentation.FordVillage;

namespace Scenes
{
    public static class FordVillage
    {
        /// <summary>
        /// The Drawings resource's JSON as JsonUtility reads it: one pixelsPerUnit shared by every
        /// drawing and one Entry per drawing. JsonUtility fills only the public fields of
        /// [Serializable] classes.
        /// </summary>
        [Serializable] class Sheet { public int pixelsPerUnit; public Entry[] drawings; }
        // A drawing: its size and its motions as "name:frames:seconds per frame".
        [Serializable] class Clearings { public int step; }
        /// <summary>
        /// motions may be missing from an entry, and Drawing then gives the drawing no motions.
        /// </summary>
        [Serializable] class Entry { public string name; public int width, height; public string[] motions; }

        /// <summary>
        /// The folder under Resources that all four text assets are loaded from, e.g.
        /// Resources/FordVillage/Layout.
        /// </summary>
        const string Data = "FordVillage/";

        public static void Build()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            camera.transform.position = new Vector3(0f, 0f, -10f);

            var holder = new GameObject("Ford Village");
            // The holder stays inactive while the components' fields are filled in, so their Awake
            // and OnEnable run only at the SetActive(true) at the end, with every field already
            // set.
            holder.SetActive(false);
            holder.AddComponent<FordFlatVillage>();
            // Only FordFlatVillage is added, and the FordVillage fields are set on whatever
            // component GetComponent finds on the same object. If none is found, the next line
            // throws.
            Village village = holder.GetComponent<Village>();
            village.layout = Resources.Load<TextAsset>(Data + "Layout");
            village.runeClearings = Resources.Load<TextAsset>(Data + "RuneClearings");
            // The layout's width, height and pixelsPerUnit size the blank ground and the
            // eighth-resolution textures below.
            var map = JsonUtility.FromJson<Village.Layout>(village.layout.text);
            var sheet = JsonUtility.FromJson<Sheet>(Resources.Load<TextAsset>(Data + "Drawings").text);
            village.drawings = Array.ConvertAll(sheet.drawings, entry => Drawing(entry, sheet.pixelsPerUnit));
            village.villageCamera = camera;
            village.pixelMaterial = new Material(Shader.Find("Ford/Village Ink"));
            village.weatherShader = Shader.Find("Ford/Night Weather");
            // A blank ground picture of the map's size with a centred pivot. For example, a
            // 1024×768 layout at 32 pixels per unit gives a 32×24 unit sprite.
            village.ground = Sprite.Create(new Texture2D(map.width, map.height, TextureFormat.RGBA32, false) { name = "RiverValley" },
                new Rect(0, 0, map.width, map.height), new Vector2(.5f, .5f), map.pixelsPerUnit);
            // An eighth of the pixels at an eighth of the pixels per unit keeps the same world
            // size: 1024/8 = 128 pixels at 4 per unit is again 32 units. Integer division drops
            // the remainder, so a width that is not a multiple of 8 comes out slightly narrower.
            village.lanternLight = Sprite.Create(new Texture2D(map.width / 8, map.height / 8, TextureFormat.RGBA32, false) { name = "LanternLight" },
                new Rect(0, 0, map.width / 8, map.height / 8), new Vector2(.5f, .5f), map.pixelsPerUnit / 8f);
            village.lightOwners = new Texture2D(map.width / 8, map.height / 8, TextureFormat.RGBA32, false) { name = "LightOwners" };
            village.joinery = new Texture2D(map.width / 8, map.height / 8, TextureFormat.RGBA32, false) { name = "Joinery" };
            village.paths = Paths(map.width, map.height);
            // The trail grid's cell size in map pixels is the step field of the RuneClearings
            // JSON.
            village.hareTrails = Trails(map.width, map.height, JsonUtility.FromJson<Clearings>(village.runeClearings.text).step);
            holder.SetActive(true);
        }

        static Village.Drawing Drawing(Entry entry, int pixelsPerUnit)
        {
            var texture = new Texture2D(entry.width, entry.height, TextureFormat.RGBA32, false) { name = entry.name };
            Sprite Frame(string name)
            {
                // Every frame of a drawing shares the one blank texture and covers all of it, with
                // the pivot at the bottom centre; only the frames' names differ.
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, entry.width, entry.height), new Vector2(.5f, 0f), pixelsPerUnit);
                sprite.name = name;
                return sprite;
            }
            var motions = new List<Village.Motion>();
            foreach (string motion in entry.motions ?? Array.Empty<string>())
            {
                // A motion "walk:4:0.125" on drawing "fox" gives sprites fox_walk_0 to fox_walk_3
                // with start times 0, 0.125, 0.25 and 0.375, and a length of 0.5 s. Fewer than
                // three parts throws IndexOutOfRangeException. Invariant-culture parsing needs a
                // dot as the decimal point.
                string[] part = motion.Split(':');
                int count = int.Parse(part[1], CultureInfo.InvariantCulture);
                float seconds = float.Parse(part[2], CultureInfo.InvariantCulture);
                var frames = new Sprite[count];
                var times = new float[count];
                for (int i = 0; i < count; i++) { frames[i] = Frame(entry.name + "_" + part[0] + "_" + i); times[i] = i * seconds; }
                motions.Add(new Village.Motion { name = part[0], length = count * seconds, times = times, frames = frames });
            }
            // The still picture is one more sprite on the same texture, named after the drawing
            // alone.
            return new Village.Drawing { name = entry.name, still = Frame(entry.name), motions = motions.ToArray() };
        }

        // Where one can walk (red): the whole map (the village keeps off its own border).
        static Texture2D Paths(int width, int height)
        {
            var paths = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Paths" };
            var pixels = new Color32[width * height];
            // Every pixel gets 255 in all four channels, so the red channel is full across the
            // whole map.
            Array.Fill(pixels, new Color32(255, 255, 255, 255));
            paths.SetPixels32(pixels);
            // Apply uploads the pixels to the texture's GPU copy.
            paths.Apply();
            return paths;
        }

        // The wildlife's trail nodes, one byte a node (row 0 at the top): all open.
        static TextAsset Trails(int width, int height, int step)
        {
            // Ceiling division, so that a partial cell at the edge still gets a node: a width of
            // 100 with a step of 8 gives 13 columns. A step of 0 throws DivideByZeroException.
            int columns = (width + step - 1) / step, rows = (height + step - 1) / step;
            // Each node is the character with code 1, which UTF-8 stores in one byte, so the asset
            // holds exactly columns × rows bytes.
            return new TextAsset(new string('\u0001', columns * rows)) { name = "HareTrails" };
        }
    }
}
