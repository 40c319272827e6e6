using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Actor.Sdk;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine.InputSystem;
using Random = System.Random;
#if UNITY_IOS && !UNITY_EDITOR
using System.Runtime.CompilerServices;
#endif

namespace Actor.Presentation
{
    public sealed partial class FordVillage
    {
        private void NetReadFauna(BinaryReader r)
        {
            if (!netFaunaInitialized)
            {
                foreach (var animal in fauna) Destroy(animal.ink.gameObject);
                fauna.Clear();
                netFaunaInitialized = true;
            }
            float clock = Time.timeSinceLevelLoad;
            int count = r.ReadByte();
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt32();
                int species = r.ReadByte();
                Vector2 at = NetPoint(r);
                float lift = r.ReadSingle();
                float fade = r.ReadByte() / 255f;
                bool faces = r.ReadBoolean();
                int pose = r.ReadByte();
                float poseTime = r.ReadSingle();
                if (species >= NetSpecies.Length) continue;
                NetAnimal tracked;
                if (!netAnimals.TryGetValue(id, out tracked))
                {
                    Species kind = species == 0 ? Species.Hare : species == 4 ? Species.Firefly : Species.Bird;
                    Drawing art = library[NetSpecies[species]];
                    Animal animal = new Animal { species = kind, at = at, idle = art.Find(kind == Species.Bird ? "Perch" : kind == Species.Hare ? "Listen" : "Drift"), travel = art.Find(kind == Species.Bird ? "Flight" : kind == Species.Hare ? "Bound" : "Drift"), hop = art.Find("Hop"), gather = art.Find("Gather") };
                    animal.ink = Place(NetSpecies[species], animal.idle.frames[0], at);
                    tracked = new NetAnimal { animal = animal };
                    netAnimals.Add(id, tracked);
                    fauna.Add(animal);
                }
                Animal drawn = tracked.animal;
                tracked.from = drawn.at; tracked.to = at; tracked.stamp = clock; tracked.seen = netSnapshotSequence;
                drawn.lift = lift; drawn.fade = fade; drawn.ink.flipX = faces;
                drawn.currentPose = pose == 2 ? drawn.hop : pose == 3 ? drawn.gather : pose == 1 ? drawn.travel : drawn.idle;
                if (drawn.currentPose == null) drawn.currentPose = drawn.idle;
                drawn.poseTime = poseTime;
            }
            netExpiredAnimals.Clear();
            foreach (var entry in netAnimals)
                if (entry.Value.seen != netSnapshotSequence) netExpiredAnimals.Add(entry.Key);
            foreach (int id in netExpiredAnimals)
            {
                Animal animal = netAnimals[id].animal;
                Destroy(animal.ink.gameObject); fauna.Remove(animal); netAnimals.Remove(id);
            }
        }

        private void NetDrawAnimals(float time, float dt)
        {
            foreach (var entry in netAnimals.Values)
            {
                Animal animal = entry.animal;
                float progress = Mathf.Clamp01((time - entry.stamp) * 8f);
                animal.at = Vector2.Lerp(entry.from, entry.to, progress);
                if (!CouncilActive) animal.poseTime += dt;
                SetDrawing(animal.ink, animal.currentPose.At(animal.poseTime));
                animal.ink.color = new Color(1, 1, 1, animal.fade);
                PoseFigure(animal.ink, animal.at, animal.lift, animal.species == Species.Bird && animal.lift > 10f ? 160 : 0);
            }
        }

        private bool OpenPhoneKeyboard(string value, string label, int limit, bool code = false)
        {
            if (!MobileTouchActive || !TouchScreenKeyboard.isSupported) return false;
            ClosePhoneKeyboard();
            TouchScreenKeyboard.hideInput = false;
            phoneKeyboard = TouchScreenKeyboard.Open(value, code ? TouchScreenKeyboardType.ASCIICapable : TouchScreenKeyboardType.Default,
                                                     false, false, false, false, label, limit);
            return phoneKeyboard != null;
        }

        private void ClosePhoneKeyboard()
        {
            if (phoneKeyboard != null) phoneKeyboard.active = false;
            phoneKeyboard = null;
            phoneCouncil = false;
        }

        private bool PollPhoneKeyboard(bool council)
        {
            if (phoneKeyboard == null || council != phoneCouncil) return false;
            TouchScreenKeyboard.Status status = phoneKeyboard.status;
            if (status == TouchScreenKeyboard.Status.Visible) return true;
            string text = status == TouchScreenKeyboard.Status.Done ? phoneKeyboard.text : null;
            ClosePhoneKeyboard();
            if (council)
            {
                // The last tap may have been the key that committed the text.
                // This frame guard keeps it from being typed again.
                councilTextKeyFrame = Time.frameCount;
                if (text != null) { councilDraft = PhoneCouncilText(text); SendCouncilDraft(); }
                else CloseCouncilDraft();
            }
            else
            {
                if (text != null) ApplyPhoneLobbyText(text);
                EditLobbyField(LobbyField.None);
            }
            return true;
        }

        private void ApplyPhoneLobbyText(string text)
        {
            SetLobbyValue("");
            foreach (char c in text) TypeLobbyCharacter(c);
        }

        private static string PhoneCouncilText(string text)
        {
            LoadLettering();
            StringBuilder safe = new StringBuilder(CouncilDraftLimit);
            foreach (char c in text)
            {
                if (!char.IsControl(c) && glyphs.ContainsKey(c)) safe.Append(c);
                if (safe.Length == CouncilDraftLimit) break;
            }
            return safe.ToString();
        }

        private void DrawLobbyTab()
        {
            Rect tab = LobbyTab();
            HudPanel(tab);
            if (MobileTouchActive) { HudCenter(tab.center.x, tab.center.y - 8f, "Сеть", HudPaper); return; }
            HudText(tab.x + 4f, tab.y + 2f, "Сеть", HudPaper, 16);
            KeyCap(tab.xMax - 12f, tab.y + 4f, "F4");
        }
    }
}
