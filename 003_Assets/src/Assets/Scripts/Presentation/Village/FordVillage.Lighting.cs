/*
 * Drives the village camera, the sprite, mesh and shader lighting data, the winter behaviour of
 * residents, and the charging of altar stones. PrepareLighting fills emitters and sourceIndices,
 * which RegisterFixture needs to link each lit lamp post to its emitter slot, and it fills the
 * sheet sets that BindLighting reads. PrepareGeometry fills solids with relief meshes, and
 * AttachGeometry and SyncGeometry show those meshes in place of sprites. Each frame,
 * UpdateDaylight advances the clock, switches lamps and torches, and uploads the sky, viewer and
 * torch globals. UpdateResidents then animates shivering, warming and breath against the torches
 * and the council hearth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Half the visible area in map pixels is capped at half the map, and the view rotation
        /// (viewCos, viewSin) turns it into an axis-aligned extent. For example, with halfWidth
        /// 100, halfHeight 60 and a quarter turn (cos 0, sin 1), extentX is 60 and extentY is 100.
        /// When dt is zero there is no smoothing, and the focus is only clamped and placed.
        /// </summary>
        void UpdateCamera(float dt)
        {
            float halfHeight = Mathf.Min(map.height * 0.5f,
                villageCamera.orthographicSize * map.pixelsPerUnit);
            float halfWidth = Mathf.Min(map.width * 0.5f,
                villageCamera.orthographicSize * map.pixelsPerUnit * villageCamera.aspect);
            float extentX = Mathf.Abs(viewCos) * halfWidth + Mathf.Abs(viewSin) * halfHeight;
            float extentY = Mathf.Abs(viewSin) * halfWidth + Mathf.Abs(viewCos) * halfHeight;
            if (dt > 0f)
            {
                // The velocity of the feet, capped at WalkSpeed, gives a lead of 0.32 of that
                // speed. For example, walking east at 78 px/s eases the lead toward 24.96 px
                // ahead, so the view looks where the traveller is going.
                Vector2 movement = Vector2.ClampMagnitude((feet - previousFeet) / dt, WalkSpeed);
                lead = Vector2.SmoothDamp(lead, movement * 0.32f, ref leadVelocity,
                    0.28f, float.PositiveInfinity, dt);
                Vector2 target = PartyCameraTarget(dt);
                // In flat view, while the council bell is ringing, the camera frames a point 22
                // screen pixels below the bell door instead of following the party.
                if (flatView && councilPhase == CouncilPhase.Ringing)
                {
                    target = CouncilBellDoor + FromScreen(Vector2.down * 22f);
                }
                cameraFocus = Vector2.SmoothDamp(cameraFocus, target + lead, ref cameraVelocity,
                    0.19f, float.PositiveInfinity, dt);
            }
            // Clamping by the extents keeps the rotated view inside the map, and it runs even when
            // dt is zero.
            cameraFocus.x = Mathf.Clamp(cameraFocus.x, extentX, map.width - extentX);
            cameraFocus.y = Mathf.Clamp(cameraFocus.y, extentY, map.height - extentY);
            // The focus is in map pixels. World converts it, and the camera is pulled 10 units
            // back along z so the sprites stay in front of it.
            villageCamera.transform.position = World(cameraFocus) + Vector3.back * 10f;
        }

        /// <summary>
        /// Collects the still texture of each listed drawing into solidSheets, marking those sheets
        /// as cover.
        /// </summary>
        void PrepareCover()
        {
            string[] names =
            {
                "Bakehouse", "HerbCottage", "OilHouse", "Watermill", "Shrine",
                "FerryHouse", "Granary", "Belfry", "Carpentry", "Fir", "BentFir",
                "Birch", "Oak", "Willow", "Boulder", "Cart", "Fence", "FallenTrunk",
                "Supplies", "Woodpile", "Well", "Sawhorse", "GraveMarker", "LampPost",
                "OilTorch", "Rowboat", "BarleySheaf"
            };
            foreach (string name in names)
            {
                solidSheets.Add(library[name].still.texture);
            }
        }
        /// <summary>
        /// Publishes the sprite of the figure being followed as shader globals: the observed
        /// survivor while spectating, the council portrait in an occupied clearing, otherwise the
        /// local resident, and the player as fallback. The globals are only rewritten when the
        /// sprite or its flip changes.
        /// </summary>
        private void TrackTravellerInk()
        {
            Resident focus = flatView && CouncilSpectating ? ObservedSurvivor() : localResident;
            SpriteRenderer drawn = flatView && CouncilClearingOccupied ?
                CouncilPortraitFigure(focus) :
                focus != null ? focus.figure : null;
            if (!drawn) drawn = player;
            Sprite sprite = drawn.sprite;
            if (trackedPose == sprite && trackedFlip == drawn.flipX) return;
            trackedFlip = drawn.flipX;
            // Flipping a sprite mirrors everything about it.
            Shader.SetGlobalFloat("_FordPoseFlip", trackedFlip ? -1f : 1f);
            trackedPose = sprite;
            Rect rect = sprite.rect;
            Texture2D texture = sprite.texture;
            Shader.SetGlobalTexture(PoseTextureId, texture);
            // For a rect of (64, 0, 32, 48), a pivot of (16, 2) and a 256x128 texture, the anchor
            // is (80, 2, 1/256, 1/128): the pivot in texture pixels plus the factors that turn
            // pixels into UV.
            Shader.SetGlobalVector(PoseRectId,
                new Vector4(rect.xMin, rect.yMin, rect.xMax, rect.yMax));
            Shader.SetGlobalVector(PoseAnchorId,
                new Vector4(rect.x + sprite.pivot.x, rect.y + sprite.pivot.y,
                    1f / texture.width, 1f / texture.height));
        }

        /// <summary>
        /// Lays a soil tile at fixed depth -3450, then a 4x3 grid of back and front leaf clusters.
        /// Columns are 16 px apart, odd rows shift 2 px, and rows step 6 px with depth rising by
        /// row. For example, unflipped row 1, column 2 gives an offset of (14, -22), tag "12", and
        /// back and front depths of depth-23 and depth-19.
        /// </summary>
        void PlantGarden(Vector2 origin, int depth, bool flip)
        {
            Drawing plant = library["GardenPlants"];
            Place("Tilled earth", plant.Find("Soil").frames[0], origin, -3450, true).flipX = flip;
            float sign = flip ? -1f : 1f;
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    Vector2 root = origin + new Vector2(sign * (-20 + column * 16 + 2 * (row % 2)),
                        -28 + row * 6);
                    string tag = row + "" + column;
                    // In flat view, front clusters pass their root as the ink root, which back
                    // clusters do not.
                    AddLeafCluster(plant, "Back" + tag, root, depth - 29 + row * 6, flip, 0f, false);
                    AddLeafCluster(plant, "Front" + tag, root + Vector2.up * 2f,
                        depth - 25 + row * 6, flip, 0f, false, flatView ? (Vector2?)root : null);
                }
            }
        }

        /// <summary>
        /// Adds leaf decorations to a few named houses at offsets given in screen space. The dz
        /// part of each offset is also added to depth, so sorting follows height on screen. Any
        /// other house gets nothing. Hanging clusters are marked wind-only.
        /// </summary>
        void PlantFacade(string house, Vector2 origin, int depth, bool flip)
        {
            Drawing leaves = library["GardenPlants"];
            void Adorn(string tag, float dx, int dz, bool hanging)
            {
                AddLeafCluster(leaves, tag, origin + FromScreen(new Vector2(dx, dz)),
                    depth + dz, flip, 0f, hanging);
            }
            switch (house)
            {
                case "HerbCottage":
                    Adorn("Lavender", -37.5f, -18, false);
                    Adorn("PotHerb", -22.5f, -17, false);
                    Adorn("BoxHerbs", 32.5f, -19, false);
                    Adorn("DryLeft", -34.5f, -47, true);
                    Adorn("DryDoor", -1.5f, -47, true);
                    Adorn("DryRight", 33.5f, -47, true);
                    break;
                case "FerryHouse":
                    Adorn("BankLeft", -48.5f, -10, false);
                    Adorn("BankRight", 49.5f, -9, false);
                    break;
                case "Shrine":
                    Adorn("IvyLeft", -23f, -8, false);
                    Adorn("IvyRight", 21f, -9, false);
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Places the first frame of the tagged clip and registers it for motion. Height is the
        /// frame height minus 2, at least 4, and the brush radius is 48% of the width, clamped to
        /// 5–15. For example, a 20x12 frame gives a height of 10 and a radius of 9.6.
        /// </summary>
        void AddLeafCluster(Drawing leaves, string tag, Vector2 root, int depth, bool flip,
            float contactBelow, bool hanging, Vector2? inkRoot = null)
        {
            Sprite frame = leaves.Find(tag).frames[0];
            SpriteRenderer drawing = Place(tag, frame, root, depth, true, inkRoot);
            drawing.flipX = flip;
            moving.Add(new Moving
            {
                renderer = drawing,
                pixel = root,
                height = Mathf.Max(4f, frame.rect.height - 2f),
                brushRadius = Mathf.Clamp(frame.rect.width * 0.48f, 5f, 15f),
                windOnly = hanging,
                contactBelow = contactBelow
            });
        }
        /// <summary>
        /// Reads relief meshes from a binary asset. The asset starts with a 4-byte ASCII tag and an
        /// int32 model count. Each model has a byte-length-prefixed UTF-8 name, a uint16 width and
        /// height, an int32 vertex count, and six floats per vertex: position, UV and shade.
        /// Indices run in sequence, so each consecutive three vertices form one triangle.
        /// </summary>
        void PrepareGeometry()
        {
            using (BinaryReader reader = new BinaryReader(new System.IO.MemoryStream(villageGeometry.bytes)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "FRD1")
                    throw new System.IO.InvalidDataException("Ford geometry format");
                int models = reader.ReadInt32();
                for (int index = 0; index < models; index++)
                {
                    string stem = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
                    int width = reader.ReadUInt16(), height = reader.ReadUInt16();
                    int count = reader.ReadInt32();
                    var vertices = new Vector3[count];
                    var uvs = new Vector2[count];
                    var colours = new Color[count];
                    var indices = new int[count];
                    for (int pair = 0; pair < count; pair++)
                    {
                        float px = reader.ReadSingle(), py = reader.ReadSingle(), pz = reader.ReadSingle();
                        // Pixel y grows downward, so y is negated, and the position is scaled to
                        // world units.
                        vertices[pair] = new Vector3(px, -py, pz) / map.pixelsPerUnit;
                        float u = reader.ReadSingle(), v = reader.ReadSingle();
                        // A negative u is mapped into a separate range starting at -1024 with a
                        // scale of 1/96. Other UVs become pixels relative to the bottom-centre of
                        // the sprite. For example, with a width of 64 and a height of 80, (40, 10)
                        // becomes (8, 70).
                        uvs[pair] = u < 0f ? new Vector2(-1024f + u / 96f, 1f - v / 96f) :
                            new Vector2(u - width * 0.5f, height - v);
                        float shade = reader.ReadSingle();
                        colours[pair] = new Color(shade, shade, shade);
                        indices[pair] = pair;
                    }
                    Mesh mesh = new Mesh { name = stem + " relief" };
                    mesh.hideFlags = HideFlags.DontSave;
                    mesh.vertices = vertices; mesh.uv = uvs; mesh.colors = colours; mesh.triangles = indices;
                    // The bounds are a cube of side (width+height)*2 in world units, centred on
                    // the pivot, wide enough for geometry that reaches past the sprite rect.
                    float extent = (width + height) * 2f / map.pixelsPerUnit;
                    mesh.bounds = new Bounds(Vector3.zero, Vector3.one * extent);
                    // Passing true releases the CPU copy, so the mesh can no longer be read or
                    // edited from script afterwards.
                    mesh.UploadMeshData(true);
                    solids.Add(stem, mesh);
                }
            }
        }
        /// <summary>
        /// Hides the sprite and draws a relief mesh child in its place with the same sorting order.
        /// SetParent with false keeps the child at the sprite's pivot. The solid-view flag and the
        /// mirror sign go into the property block, and the pair is recorded in reliefDrawings so
        /// later sprite changes can be mirrored onto the mesh.
        /// </summary>
        void AttachGeometry(SpriteRenderer drawing, Mesh mesh, bool mirror)
        {
            drawing.enabled = false;
            GameObject child = new GameObject("World geometry");
            child.transform.SetParent(drawing.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            SolidInk ink = new SolidInk { surface = child.AddComponent<MeshRenderer>() };
            ink.surface.sortingOrder = drawing.sortingOrder;
            ink.properties.SetFloat(SolidViewId, 1f);
            ink.properties.SetFloat(FlipSolidId, mirror ? -1f : 1f);
            reliefDrawings.Add(drawing, ink);
            SyncGeometry(drawing, ink);
        }
        /// <summary>
        /// Copies the current frame of the sprite into the mesh's property block: its pivot in
        /// texture pixels with reciprocal texture size, and its trim rect relative to the pivot.
        /// For example, a 48x64 rect with pivot (24, 4) gives a trim of (-24, -4, 24, 60). The
        /// block is applied last, after the material is shared.
        /// </summary>
        static void SyncGeometry(SpriteRenderer drawing, SolidInk ink)
        {
            Sprite frame = drawing.sprite;
            Rect rect = frame.rect;
            Texture2D texture = frame.texture;
            ink.properties.SetVector(SourceFrameId, new Vector4(rect.x + frame.pivot.x,
                rect.y + frame.pivot.y, 1f / texture.width, 1f / texture.height));
            ink.properties.SetVector("_FordTrim", new Vector4(-frame.pivot.x, -frame.pivot.y,
                rect.width - frame.pivot.x, rect.height - frame.pivot.y));
            ink.surface.sharedMaterial = drawing.sharedMaterial;
            ink.surface.SetPropertyBlock(ink.properties);
        }
        /// <summary>
        /// Returns 0 at or below low and 1 at or above high, easing in between, because InverseLerp
        /// clamps. For example, Ramp(0, 10, 5) is 0.5.
        /// </summary>
        static float Ramp(float low, float high, float value)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(low, high, value));
        }
        /// <summary>
        /// Slot 0 of emitters is a placeholder whose rate of 2 can never be exceeded by night (at
        /// most 1), so anything pointing at slot 0 never lights. Building i goes in slot i+1, which
        /// is why the count must stay below the array length.
        /// </summary>
        void PrepareLighting()
        {
            LightSource[] buildings = map.lightSources;
            if (buildings == null || buildings.Length >= emitters.Length || lightOwners == null)
                throw new InvalidOperationException("Rebuild the Ford light maps and scene.");
            emitters[0] = new Vector4(0f, 0f, 2f, 0f);
            for (int index = 0; index < buildings.Length; index++)
            {
                LightSource building = buildings[index];
                // A hash of the coordinates spreads the switch-on thresholds over 0.2–0.75, so
                // lamps light at different times of dusk. For example, x=10, y=5 gives 285 % 97 =
                // 91, and a rate of about 0.72.
                float rate = 0.2f + 0.55f * ((building.x * 13 + building.y * 31) % 97) / 96f;
                emitters[index + 1] = new Vector4(building.x, building.y, rate, 0f);
                sourceIndices.Add(new Vector2Int(building.x, building.y), index + 1);
            }
            foreach (string name in new[] {
                "Bakehouse", "HerbCottage", "OilHouse", "Watermill",
                "Shrine", "FerryHouse", "LampPost"
            })
                facades.Add(library[name].still.texture);
            walkSurfaces.Add(ground.texture);
            foreach (string name in new[] { "Footbridge", "RepairBridge", "FordStones", "Landing" })
                walkSurfaces.Add(library[name].still.texture);
            Shader.SetGlobalVector("_FordMapSize", new Vector4(map.width, map.height, 0f, 0f));
            Shader.SetGlobalVectorArray("_FordEmitters", emitters);
            // Forces the first UpdateDaylight to upload the torch light array.
            torchLightsDirty = true;
        }
        /// <summary>
        /// Every lantern reflection is collected. Only oil torches and lamp posts in the Lit clip
        /// become fixtures, and only those return true. The offset, between 0 and 3, is taken from
        /// the position and desynchronises the flame animations.
        /// </summary>
        bool RegisterFixture(Placement placement, Drawing drawing, SpriteRenderer renderer)
        {
            if (placement.asset == "LanternReflection")
                riverReflections.Add(renderer);
            bool torch = placement.asset == "OilTorch";
            if (!torch && (placement.asset != "LampPost" || placement.clip != "Lit"))
                return false;
            Vector2Int at = new Vector2Int(placement.x, placement.y);
            Fixture fixture = new Fixture
            {
                position = at, renderer = renderer,
                flame = drawing.Find("Lit"), unlit = drawing.Find("Unlit").frames[0],
                offset = Mathf.Repeat(placement.x * 0.17f + placement.y * 0.13f, 3f)
            };
            if (torch)
            {
                // A torch starts lit if its position is already in burningTorches.
                fixture.lit = burningTorches.Contains(at);
                torches.Add(fixture);
            }
            else
            {
                // The lamp's emitter sits 6 px right and 4 px up of its placement. It must already
                // be in sourceIndices, so PrepareLighting has to run before any lamp post is
                // registered.
                fixture.source = sourceIndices[at + new Vector2Int(6, -4)];
                lamps.Add(fixture);
            }
            return true;
        }
        /// <summary>
        /// Returns the emitter slots (1-based, as in emitters) of the westmost and eastmost light
        /// sources inside the footprint relative to position. Inside means x within footprint[0]
        /// and footprint[2] padded by 4, and y within 9 px of footprint[3]. A 0 means no source was
        /// found. On equal x, the first source found is kept.
        /// </summary>
        internal Vector2 FlatWindowSources(Vector2 position, float[] footprint)
        {
            bool Inside(float x, float y)
            {
                return x >= footprint[0] - 4f &&
                    x <= footprint[2] + 4f &&
                    Mathf.Abs(y - footprint[3]) <= 9f;
            }
            int west = 0, east = 0;
            float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
            for (int index = 0; index < map.lightSources.Length; index++)
            {
                LightSource source = map.lightSources[index];
                if (!Inside(source.x - position.x, source.y - position.y)) continue;
                if (source.x < minimum) { minimum = source.x; west = index + 1; }
                if (source.x > maximum) { maximum = source.x; east = index + 1; }
            }
            return new Vector2(west, east);
        }
        /// <summary>
        /// Surface codes for the shader: 1 walkable, 2 facade, 3 oil torch, 4 rune cairn, 5
        /// glowworm, 0 anything else. They are tested in that order, so a sheet in both
        /// walkSurfaces and facades counts as walkable.
        /// </summary>
        void BindLighting(Material material, Texture sheet)
        {
            material.SetTexture("_FordOwners", lightOwners);
            material.SetFloat("_FordSurface", walkSurfaces.Contains(sheet) ? 1f :
                facades.Contains(sheet) ? 2f :
                sheet == library["OilTorch"].still.texture ? 3f :
                sheet == library["RuneCairn"].still.texture ? 4f :
                sheet == library["Glowworm"].still.texture ? 5f : 0f);
        }
        /// <summary>
        /// The day length has a floor of 4 s. A skip jumps forward to the next of 0.25, 0.5, 0.755
        /// or 0.94, and from 0.94 onward it wraps to 0.25. For example, 0.6 skips to 0.755.
        /// </summary>
        void AdvanceDay(float delta, bool skip)
        {
            timeOfDay = Mathf.Repeat(timeOfDay + delta / Mathf.Max(4f, dayLengthSeconds), 1f);
            if (skip)
            {
                if (timeOfDay < 0.25f) timeOfDay = 0.25f;
                else if (timeOfDay < 0.50f) timeOfDay = 0.50f;
                else if (timeOfDay < 0.755f) timeOfDay = 0.755f;
                else if (timeOfDay < 0.94f) timeOfDay = 0.94f;
                else timeOfDay = 0.25f;
            }
        }
        void UpdateDaylight(float delta, float animationTime, bool skip, bool interact)
        {
            AdvanceDay(delta, skip);
            // Elevation is -1 at midnight (0) and +1 at noon (0.5). At 0.25 it is 0, and Ramp
            // gives about 0.53, so night is about 0.47.
            float elevation = -Mathf.Cos(timeOfDay * Mathf.PI * 2f);
            float night = 1f - Ramp(-0.25f, 0.23f, elevation);
            Color sky = new Color(0.23f, 0.32f, 0.56f);
            // Morning and evening use different horizon colours. The tint blends from sky to
            // horizon as the sun nears the horizon, then toward full day.
            Color horizon = timeOfDay < 0.5f ? new Color(1.04f, 0.88f, 0.98f) :
                new Color(1.12f, 0.87f, 0.82f);
            Color day = new Color(1.7f, 1.57f, 1.41f);
            Color tint = Color.Lerp(Color.Lerp(sky, horizon, Ramp(-0.49f, -0.045f, elevation)),
                day, Ramp(0.04f, 0.55f, elevation));
            foreach (Fixture lamp in lamps)
            {
                // Each lamp lights once night passes the rate of its emitter.
                lamp.lit = night > emitters[lamp.source].z;
                SetDrawing(lamp.renderer, lamp.lit ? lamp.flame.At(animationTime + lamp.offset) : lamp.unlit);
            }
            // Only a torch within 30 px of the feet (squared 900) can be used or prompted.
            float closest = 30f * 30f;
            nearestTorch = null;
            foreach (Fixture torch in torches)
            {
                float distance = ((Vector2)torch.position - feet).sqrMagnitude;
                if (distance > closest) continue;
                closest = distance;
                nearestTorch = torch;
            }
            // Putting a torch out is free. Lighting one while the watch is running needs one oil
            // item, and if TakeItem fails a notice is shown and the torch stays dark.
            if (interact && nearestTorch != null)
            {
                if (nearestTorch.lit)
                    SetTorchLit(nearestTorch, false);
                else if (WatchRunning && !TakeItem(FordItem.Oil, 1))
                    ItemNotice("Для огня нужна склянка масла");
                else
                    SetTorchLit(nearestTorch, true);
            }
            foreach (Fixture torch in torches)
            {
                SetDrawing(torch.renderer, torch.lit ? torch.flame.At(animationTime + torch.offset) : torch.unlit);
            }
            // When more torches burn than there are light slots, the torch list is sorted by
            // distance from the camera so the nearest lit ones fill the slots.
            if (burningTorches.Count > torchLights.Length)
            {
                torches.Sort(CompareTorchDistance);
                torchLightsDirty = true;
            }
            bool fireLightVisible = councilHearth != null && CouncilFireInView();
            if (fireLightVisible != councilLightVisible)
                torchLightsDirty = true;
            councilLightVisible = fireLightVisible;
            if (torchLightsDirty)
            {
                // Lit torches are packed in list order, 3 px above their base, with radius 64 and
                // their animation offset in w. The council fire takes the next slot, or overwrites
                // the last one when all are full. For example, with 8 slots and 8 lit torches, the
                // fire goes in slot 7 and the count stays at 8.
                torchCount = 0;
                foreach (Fixture torch in torches)
                {
                    if (!torch.lit) continue;
                    torchLights[torchCount++] = new Vector4(torch.position.x, torch.position.y - 3,
                        64f, torch.offset);
                    if (torchCount == torchLights.Length) break;
                }
                if (fireLightVisible)
                {
                    int fireSlot = Mathf.Min(torchCount, torchLights.Length - 1);
                    torchLights[fireSlot] = new Vector4(councilFireAt.x, councilFireAt.y, 120f, 0f);
                    torchCount = fireSlot + 1;
                }
            }
            foreach (SpriteRenderer reflection in riverReflections)
                reflection.color = new Color(1f, 1f, 1f, night);
            Vector4 sun = new Vector4(tint.r, tint.g, tint.b, night);
            Vector2 viewer = feet;
            // When spectating or in the council clearing in flat view, the viewer is the shown
            // figure, its local position converted back to map pixels. If no figure is shown, the
            // viewer is moved to (-width, -height), outside the map.
            if (flatView && (CouncilSpectating || CouncilClearingOccupied))
            {
                Resident focus = CouncilSpectating ? ObservedSurvivor() : localResident;
                SpriteRenderer drawn = CouncilClearingOccupied ? CouncilPortraitFigure(focus) :
                    focus != null ? focus.figure : null;
                if (drawn && drawn.enabled)
                {
                    Vector3 position = drawn.transform.localPosition;
                    viewer = new Vector2(position.x, -position.y) * map.pixelsPerUnit;
                }
                else
                {
                    viewer = new Vector2(-map.width, -map.height);
                }
            }
            Vector4 observer = new Vector4(viewer.x, viewer.y, animationTime, 0f);
            Shader.SetGlobalVector(SkyId, sun);
            Shader.SetGlobalVector(ViewerId, observer);
            // The torch array and count are only re-uploaded when something changed, and the flag
            // is cleared here for the next frame.
            if (torchLightsDirty)
            {
                Shader.SetGlobalVectorArray(TorchLightsId, torchLights);
                Shader.SetGlobalInteger(TorchCountId, torchCount);
            }
            torchLightsDirty = false;
        }
        /// <summary>
        /// Keeps burningTorches free of duplicates and marks the light array for rebuilding.
        /// </summary>
        void SetTorchLit(Fixture torch, bool lit)
        {
            torch.lit = lit;
            if (!lit)
                burningTorches.Remove(torch.position);
            else if (!burningTorches.Contains(torch.position))
                burningTorches.Add(torch.position);
            torchLightsDirty = true;
        }
        /// <summary>
        /// Orders torches by squared distance from the camera focus, nearest first.
        /// </summary>
        int CompareTorchDistance(Fixture first, Fixture second)
        {
            float a = ((Vector2)first.position - cameraFocus).sqrMagnitude;
            float b = ((Vector2)second.position - cameraFocus).sqrMagnitude;
            return a.CompareTo(b);
        }
        /// <summary>
        /// The flat view draws its own HUD instead. The style is created here because GUI.skin is
        /// only available inside OnGUI. The prompt is a 194x32 box, centred, 54 px above the bottom
        /// edge.
        /// </summary>
        void OnGUI()
        {
            if (flatView) { DrawFlatHud(); return; }
            DrawJourney();
            if (nearestTorch == null || !Application.isPlaying) return;
            if (torchPrompt == null)
                torchPrompt = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
            string text = nearestTorch.lit ? "F   Потушить факел" : "F   Зажечь факел";
            GUI.Box(new Rect((Screen.width - 194) * 0.5f, Screen.height - 54, 194, 32),
                text, torchPrompt);
        }
        /// <summary>
        /// Each resident gets a hidden breath sprite sorted just above the figure. The exhale clip
        /// is cached on first use and read later by UpdateBreath. A random offset of 0–5 s
        /// desynchronises idle loops, and facing is South only for an IdleSouth motion, otherwise
        /// East, including when usual is null.
        /// </summary>
        Resident AddResident(Drawing role, SpriteRenderer figure, Motion usual, Vector2 at)
        {
            if (exhale == null) exhale = library["WinterBreath"].Find("Exhale");
            SpriteRenderer breath = Place("Breath", exhale.frames[0], at,
                figure.sortingOrder + 1, true);
            breath.enabled = false;
            Resident person = new Resident
            {
                role = role,
                winter = library[role.name + "Winter"],
                figure = figure,
                at = at,
                breath = breath,
                usual = usual,
                offset = Between(0f, 5f),
                facing = usual?.name == "IdleSouth" ? "South" : "East"
            };
            residents.Add(person);
            return person;
        }
        /// <summary>
        /// Finds the nearest lit torch within 29 px (squared 841). The council hearth wins if it is
        /// strictly closer than that torch, or than 29 px when no torch qualifies.
        /// </summary>
        Fixture HeatAt(Vector2 position)
        {
            Fixture closest = null;
            float distance = 29f * 29f;
            foreach (Fixture torch in torches)
            {
                float torchDistance = (position - (Vector2)torch.position).sqrMagnitude;
                if (!torch.lit || torchDistance > distance) continue;
                distance = torchDistance;
                closest = torch;
            }
            if (councilHearth != null &&
                (position - councilFireAt).sqrMagnitude < distance)
                return councilHearth;
            return closest;
        }
        /// <summary>
        /// Picks the dominant screen axis, and ties go to north or south. For example, (-3, 5)
        /// gives South.
        /// </summary>
        static string FacingFire(Vector2 delta)
        {
            if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) return delta.x < 0f ? "West" : "East";
            return delta.y < 0f ? "North" : "South";
        }
        void UpdateResidents(float time, float dt)
        {
            // Night for residents needs the night option and a time of 0.752 or later, or 0.25 or
            // earlier.
            bool night = nightSelected && (timeOfDay >= 0.752f || timeOfDay <= 0.25f);
            foreach (Resident person in residents)
            {
                bool local = person == localResident;
                bool moving = false;
                // The local resident follows the live body. On a change of role, the winter clips
                // are reloaded and the cold and warmth timers reset.
                if (local)
                {
                    Drawing role = CurrentBody;
                    if (person.role != role)
                    {
                        person.role = role;
                        person.winter = library[role.name + "Winter"];
                        person.coldAt = person.exhaleAt = -20f;
                        person.waitAtFire = 0f;
                    }
                    person.at = feet;
                    person.facing = heading;
                    moving = action != null || previousFeet != feet || ChangingShape;
                }
                else if (NetOwnsResidentPose(person))
                {
                    moving = NetResidentMoving(person);
                }
                else if (IsSecondTraveller(person) || IsWatchHunter(person))
                {
                    moving = person == secondTraveller ? secondMoving : hunterMoving;
                }
                else if (person.usual != null)
                {
                    SetDrawing(person.figure, person.usual.At(time + person.offset));
                }
                // By day all winter state is cleared, and nextBreath of 0 works as the marker to
                // reseed the timers on the first night frame.
                if (!night)
                {
                    person.breath.enabled = false;
                    person.waitAtFire = 0f;
                    person.hearth = null;
                    person.coldAt = person.exhaleAt = -20f;
                    person.nextBreath = person.nextShiver = 0f;
                    person.figure.color = Color.white;
                    continue;
                }
                if (person.nextBreath == 0f)
                {
                    person.nextBreath = time + Between(0.8f, 4.5f);
                    person.nextShiver = time + Between(4f, 15f);
                }
                // Warmth only counts while standing still. Switching to another heat source
                // restarts the 2.8 s wait before the warm pose.
                Fixture heat = moving ? null : HeatAt(person.at);
                if (heat != person.hearth) person.waitAtFire = 0f;
                person.hearth = heat;
                person.waitAtFire = heat == null ? 0f : person.waitAtFire + dt;
                bool warmed = person.waitAtFire >= 2.8f;
                if (moving || heat != null) person.coldAt = -20f;
                // An idle resident away from heat starts a shiver with a chance of 0.66 plus 0.2
                // of weather weight z. The cold clip then plays for 1.1 s.
                if (time >= person.nextShiver)
                {
                    person.nextShiver = time + Between(10f, 23f);
                    if (!moving && heat == null &&
                        weather.NextDouble() < 0.66 + 0.2 * weatherWeights.z)
                        person.coldAt = time;
                }
                // heat is never null when warmed is true, because waitAtFire only grows while heat
                // is set.
                string toward = warmed ? FacingFire(ToScreen((Vector2)heat.position - person.at)) : person.facing;
                if (warmed)
                    SetDrawing(person.figure, person.winter.Find("Warm" + toward)
                        .At(person.waitAtFire - 2.8f));
                else if (!moving && time - person.coldAt < 1.1f)
                    SetDrawing(person.figure, person.winter.Find("Cold" + toward).At(time - person.coldAt));
                // Weather weights make distant residents fade. For example, with obscured at 1, a
                // resident 119 px or more away is fully transparent, and the local one is never
                // faded.
                float obscured = weatherWeights.y + weatherWeights.z * 0.9f +
                    weatherWeights.w * 0.78f + weatherWeights.x * 0.42f;
                float understanding = local ? 0f :
                    Ramp(48f, 119f,
                        Vector2.Distance(feet, person.at)) * obscured;
                person.figure.color = new Color(1f, 1f, 1f, 1f - understanding);
                UpdateBreath(person, time, toward, understanding);
            }
        }
        /// <summary>
        /// Every 2.8–6.2 s a puff starts with a chance of 0.76 plus 0.16 of weather weight z. Its
        /// origin depends on facing and on whether the role is a monster drawing. For example, a
        /// non-monster facing West gets a screen offset of (-12, -17).
        /// </summary>
        void UpdateBreath(Resident person, float time, string face, float obscured)
        {
            if (time >= person.nextBreath)
            {
                person.nextBreath = time + Between(2.8f, 6.2f);
                if (weather.NextDouble() < 0.76 + 0.16 * weatherWeights.z)
                {
                    bool sawholder = IsMonsterDrawing(person.role);
                    bool aside = face == "East" || face == "West";
                    float sign = face == "West" ? -1f : 1f;
                    float across = aside ? sign * (sawholder ? 25f : 5f) : face == "North" ? (sawholder ? 11f : -3f) : 0f;
                    float rise = sawholder ? (aside ? 26f : face == "South" ? 17f : 36f) : 23f;
                    person.plumeOrigin = person.at + FromScreen(new Vector2(across + sign * 7f, 6f - rise));
                    person.drift = FromScreen(new Vector2(sign * (aside ? 6f : 2f) + 3f * weatherWeights.z, -4f));
                    person.exhaleAt = time;
                    person.breath.flipX = sign < 0f;
                    // Facing north puts the breath behind the figure, and any other facing puts it
                    // in front.
                    person.breath.sortingOrder = person.figure.sortingOrder + (face == "North" ? -1 : 1);
                }
            }
            float age = time - person.exhaleAt;
            // The sentinel exhaleAt of -20 keeps the breath hidden until the first puff, and it is
            // also hidden once nearly fully obscured.
            person.breath.enabled = age >= 0f && age < exhale.length && obscured < 0.99f;
            if (!person.breath.enabled) return;
            SetDrawing(person.breath, exhale.At(age));
            person.breath.transform.SetLocalPositionAndRotation(
                World(person.plumeOrigin + person.drift * age) +
                    DepthOffset(person.figure.sortingOrder + (face == "North" ? -1 : 1)), upright);
            person.breath.sortingOrder = person.figure.sortingOrder + (face == "North" ? -1 : 1);
            person.breath.color = new Color(1f, 1f, 1f, 1f - obscured);
        }
        /// <summary>
        /// The moon's window is 0.755 to 0.25, wrapping through midnight.
        /// </summary>
        bool MoonIsUp => timeOfDay >= 0.755f || timeOfDay < 0.25f;
        /// <summary>
        /// Also caps the camera lead in UpdateCamera.
        /// </summary>
        float WalkSpeed => (wolfForm ? 94f : 78f) *
            (flatView && localResident != null ? SatchelMovementScale : 1f);
        /// <summary>
        /// The monster drawing is used only once morph has fully reached 1.
        /// </summary>
        Drawing CurrentBody => library[wolfForm && morph >= 1f ? MonsterDrawingName :
            Professions[profession]];
        /// <summary>
        /// True while morph is still travelling toward 1 in wolf form, or toward 0 otherwise.
        /// </summary>
        bool ChangingShape => wolfForm ? morph < 1f : morph > 0f;
        /// <summary>
        /// Lists each zone once. Stones are rebuilt and recharged only when their count no longer
        /// matches the sites, so an existing set keeps its phases.
        /// </summary>
        void PrepareAltars()
        {
            cairn = library["RuneCairn"];
            foreach (Clearing clearing in wildMap.sites)
                if (!districts.Contains(clearing.zone)) districts.Add(clearing.zone);
            if (stones.Count != wildMap.sites.Length)
            {
                stones.Clear();
                foreach (Clearing clearing in wildMap.sites) stones.Add(new Stone());
                RaiseStones();
            }
            IndexSolidAltars();
            UpdateAltars(Time.timeSinceLevelLoad);
        }
        void RaiseStones()
        {
            // Shuffles the zones by swapping each with one at or after it, so the first zones
            // chosen vary.
            for (int index = 0; index < districts.Count; index++)
            {
                int other = weather.Next(index, districts.Count);
                string swapped = districts[other];
                districts[other] = districts[index];
                districts[index] = swapped;
            }
            // The five charged stones are spread across the zones.
            int taken = Mathf.Min(5, districts.Count);
            for (int choice = 0; choice < taken; choice++)
            {
                // Counts the eligible stones and replaces the pick with chance 1/eligible, so each
                // dormant stone in the zone, away from the feet and not reserved for the
                // gathering, is equally likely. A zone with none is skipped, so fewer than five
                // may charge.
                int chosen = -1, eligible = 0;
                for (int index = 0; index < stones.Count; index++)
                {
                    if (wildMap.sites[index].zone != districts[choice] || stones[index].phase != StonePhase.Dormant)
                        continue;
                    if (flatView && CouncilReservedForGathering(wildMap.sites[index].Point))
                        continue;
                    if (Vector2.Distance(feet, wildMap.sites[index].Point) < 20f)
                        continue;
                    if (weather.Next(++eligible) == 0) chosen = index;
                }
                if (chosen < 0) continue;
                stones[chosen].phase = StonePhase.Charged;
                // since of -20 places the charge well in the past.
                stones[chosen].since = -20f;
            }
        }
    }
}
