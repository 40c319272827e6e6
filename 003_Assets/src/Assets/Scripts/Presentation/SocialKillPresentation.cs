/*
 * Turns permitted match and communication events from the local player's match object into short
 * local effects. Most events become audio cues for messages, votes, tasks, meetings, emergencies
 * and game over. A kill becomes a brief fold sprite with a witness sound at the kill point. Update
 * rebinds the event handlers whenever the local owner changes, then animates each live fold for up
 * to 0.64 seconds, dropping it early when the match, spawn state or local visibility no longer
 * hold. The static body set is shared by every instance, so other code can ask whether a body is
 * mid-animation.
 */
using System.Collections.Generic;
using Actor.Networking;
using Actor.UI;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed class SocialKillPresentation : MonoBehaviour
    {
        /// <summary>
        /// A body id stays here from the moment its fold is created until Remove runs for that
        /// fold.
        /// </summary>
        static readonly HashSet<string> animatedBodies = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// A null or empty id reports false without querying the set.
        /// </summary>
        public static bool IsAnimating(string bodyId) => !string.IsNullOrEmpty(bodyId) && animatedBodies.Contains(bodyId);
        /// <summary>
        /// Its Accept call in OnEvent decides whether a kill event is presented at all.
        /// </summary>
        readonly PresentationLedger ledger = new PresentationLedger();
        /// <summary>
        /// Together with cueOrder this is a bounded memory of the 256 most recent cue ids; the
        /// queue keeps insertion order so the oldest id can be evicted.
        /// </summary>
        readonly HashSet<string> cueIds = new HashSet<string>(System.StringComparer.Ordinal);
        readonly Queue<string> cueOrder = new Queue<string>();
        readonly List<Fold> folds = new List<Fold>();
        NetworkSocialMatch owner; NetworkCooperation communication; SocialPhase phase; string emergency = "";
        /// <summary>
        /// Returns true only the first time an id is seen within the retained window, and always
        /// false for null or empty ids. After 257 distinct ids, the first one has been evicted and
        /// would be accepted again.
        /// </summary>
        bool Once(string id)
        {
            if (string.IsNullOrEmpty(id) || !cueIds.Add(id)) return false;
            cueOrder.Enqueue(id);
            while (cueOrder.Count > 256) cueIds.Remove(cueOrder.Dequeue());
            return true;
        }
        /// <summary>
        /// Rebinds to the current local owner first, then advances or retires every fold.
        /// </summary>
        void Update()
        {
            var current = NetworkSocialMatch.LocalOwner;
            if (owner != current)
            {
                // Unbinding first detaches the old handlers and destroys the old folds. Phase is
                // captured so the first match-changed event plays the meeting cue only on a real
                // transition.
                Unbind(); owner = current;
                if (owner != null) { phase = owner.State.Phase; owner.PermittedEvent += OnEvent; communication = owner.GetComponent<NetworkCooperation>(); if (communication != null) communication.PermittedEvent += OnMessage; }
            }
            var now = Time.realtimeSinceStartupAsDouble;
            // Walking backward lets Remove delete index i without skipping the next fold.
            for (var i = folds.Count - 1; i >= 0; i--)
            {
                var f = folds[i]; var age = (float)(now - f.started);
                // A fold ends when its object is gone, the owner is missing or unspawned, the
                // match changed, or it reaches 0.64 seconds. Folds for other victims also end once
                // the spot leaves local sight.
                if (f.root == null || owner == null || !owner.IsSpawned || owner.State.MatchId != f.match || (!f.selfVictim && !LocallyVisible(owner, f.root.transform.position)) || age >= 0.64f || f.root == null) { Remove(i); continue; }
                var reduced = ArenaUI.ReducedMotion;
                // Frame 0 covers ages below 0.16 s, frame 1 covers 0.16 to 0.36 s, then frame 2;
                // for example, age 0.2 gives frame 1. Reduced motion shows frame 2 throughout.
                f.renderer.sprite = AtmosphericArtCatalog.Load().folds[reduced ? 2 : age < 0.16f ? 0 : age < 0.36f ? 1 : 2];
                // The cosmetic mark appears together with the final frame.
                f.mark.enabled = reduced || age >= 0.36f;
                // The pulse follows half a sine over the lifetime, peaking at scale 1.025 at age
                // 0.32 and back to 1 at 0.64.
                f.root.transform.localScale = Vector3.one * (reduced ? 1f : 1f + 0.025f * Mathf.Sin(age / 0.64f * Mathf.PI));
                // Fades in over the first 0.045 s; age 0.02 gives alpha of about 0.44.
                f.renderer.color = new Color(1f, 1f, 1f, Mathf.Clamp01(age / 0.045f));
            }
        }
        /// <summary>
        /// Plays the message cue at most once per message id within the dedupe window.
        /// </summary>
        void OnMessage(IMessage value)
        {
            if (!(value is Actor.Protocol.Standard.Communication.V1.MessageReceivedEvent message) || !Once("message:" + message.MessageId)) return;
            ArenaAudio.PlayUI(ArenaAudio.Cue.Message);
        }
        /// <summary>
        /// Handles kills, action results, phase changes, emergencies and match end; everything
        /// after the null check relies on a bound owner.
        /// </summary>
        void OnEvent(IMessage value)
        {
            if (owner == null) return;
            if (value is SocialKillPresentationEvent kill)
            {
                // Local wall-clock milliseconds are passed to the ledger alongside the server
                // timestamp.
                var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (!ledger.Accept(owner.State.MatchId, owner.Self, kill.MatchId, kill.RecipientActorId, kill.PresentationId, kill.BodyId, kill.VictimActorId, kill.X, kill.Y, kill.ServerUnixMs, now)) return;
                var catalog = AtmosphericArtCatalog.Load();
                // Only one fold per body can run at a time, across all instances.
                if (catalog == null || animatedBodies.Contains(kill.BodyId)) return;
                // The local player's own death is always shown; others are shown only if the kill
                // point is visible. The following block then resolves the victim's cosmetic and
                // builds a tinted fold sprite with a hidden child mark. It plays the witness
                // sound, registers the body and fold, and nudges the attacker's avatar when the
                // attacker is local or visible.
                if (kill.VictimActorId != owner.Self && !LocallyVisible(owner, new Vector2(kill.X, kill.Y))) return;
                { if (!ResolveCosmetic(kill.VictimActorId, kill.BodyId, out var fabric)) return; var root = new GameObject("Permitted mantle fold"); root.transform.position = new Vector3(kill.X, kill.Y, 0f); var sr = root.AddComponent<SpriteRenderer>(); sr.sprite = catalog.folds[0]; sr.sharedMaterial = catalog.paletteMaterial; sr.sortingOrder = 3; var block = new MaterialPropertyBlock(); block.SetColor("_SkinColor", SocialAvatarArt.Fabric(fabric)); sr.SetPropertyBlock(block); var markRoot = new GameObject("Cosmetic Stitch"); markRoot.transform.SetParent(root.transform, false); markRoot.transform.localPosition = new Vector3(0.13f, -0.10f, -0.001f); markRoot.transform.localScale = Vector3.one * 0.28f; var mark = markRoot.AddComponent<SpriteRenderer>(); mark.sprite = catalog.identityMarks[fabric]; mark.sortingOrder = 4; mark.enabled = false; var fold = new Fold { root=root, renderer=sr, mark=mark, started=Time.realtimeSinceStartupAsDouble, bodyId=kill.BodyId, match=kill.MatchId, selfVictim=kill.VictimActorId==owner.Self }; fold.sound = ArenaAudio.PlayWitness(fold.selfVictim ? ArenaAudio.Cue.SelfKilled : ArenaAudio.Cue.Kill, root.transform.position); animatedBodies.Add(kill.BodyId); folds.Add(fold); if (!string.IsNullOrEmpty(kill.AttackerActorId)) foreach (var body in FindObjectsByType<NetworkCharacter>(FindObjectsSortMode.None)) if (body.IsSpawned && body.AuthoritativeActorId == kill.AttackerActorId) { if (kill.AttackerActorId == owner.Self || LocallyVisible(owner, body.PresentationPosition + Vector3.up * 0.46f)) body.GetComponent<SocialAvatarArt>()?.Impulse(); } }
            }
            else if (value is SocialActionResultEvent action && action.Accepted && Once("action:" + action.CorrelationId + ":" + action.Completed))
            {
                // The dedupe key includes Completed, so an in-progress result and a completed
                // result for one correlation id each play once.
                if (action.Action == SocialAction.CastVote) ArenaAudio.PlayUI(ArenaAudio.Cue.VoteSubmitted);
                else if (action.Action == SocialAction.WorkTask || action.Action == SocialAction.RepairEmergency) ArenaAudio.PlayUI(action.Completed ? ArenaAudio.Cue.Completion : ArenaAudio.Cue.Persistent);
            }
            else if (value is SocialMatchChangedEvent match) { if (match.State.Phase != phase && match.State.Phase == SocialPhase.Discussion) ArenaAudio.PlayUI(ArenaAudio.Cue.Meeting); phase = match.State.Phase; }
            else if (value is SocialEmergencyChangedEvent emergency) { if (emergency.State.Active && this.emergency != emergency.State.EmergencyId) { this.emergency = emergency.State.EmergencyId; ArenaAudio.PlayUI(ArenaAudio.Cue.Emergency); } }
            else if (value is SocialMatchEndedEvent ended && Once("ended:" + ended.Summary.MatchId)) ArenaAudio.PlayUI(ArenaAudio.Cue.GameOver);
        }
        /// <summary>
        /// Lookup order is the avatar art cache, then a spawned character with that actor id, then
        /// a spawned body with that body id. When none match it returns false and index 0.
        /// </summary>
        static bool ResolveCosmetic(string actor, string bodyId, out int index)
        {
            if (SocialAvatarArt.TryCosmetic(actor, out index)) return true;
            foreach (var body in FindObjectsByType<NetworkCharacter>(FindObjectsSortMode.None)) if (body.IsSpawned && body.AuthoritativeActorId == actor) { index = body.CosmeticIndex; return true; }
            foreach (var body in FindObjectsByType<SocialBody>(FindObjectsSortMode.None)) if (body.IsSpawned && body.BodyId == bodyId) { index = body.CosmeticIndex; return true; }
            index = 0; return false;
        }
        /// <summary>
        /// Returns false when the source is null, unspawned or not alive. Otherwise the eye is the
        /// presentation position plus the capsule offset, and the point must lie within a finite
        /// positive visibility radius with line of sight.
        /// </summary>
        static bool LocallyVisible(NetworkSocialMatch source, Vector2 point)
        {
            if (source == null || !source.IsSpawned || source.Own.Life != SocialLife.Alive) return false;
            var body = source.GetComponent<NetworkCharacter>(); var shape = source.GetComponent<CapsuleCollider2D>(); var eye = (Vector2)body.PresentationPosition + (shape != null ? shape.offset : Vector2.zero);
            var radius = source.State.VisibilityRadius;
            return float.IsFinite(radius) && radius > 0f && Vector2.Distance(eye, point) <= radius && SocialVisibilitySystem.LineOfSight(eye, point);
        }
        /// <summary>
        /// Frees the body id, stops and destroys the sound's object and the fold root, then drops
        /// the record.
        /// </summary>
        void Remove(int index)
        {
            var fold = folds[index]; animatedBodies.Remove(fold.bodyId);
            if (fold.sound != null) { fold.sound.Stop(); Destroy(fold.sound.gameObject); }
            if (fold.root != null) Destroy(fold.root); folds.RemoveAt(index);
        }
        /// <summary>
        /// Detaches both handlers, clears the references and removes every fold, which also frees
        /// their body ids.
        /// </summary>
        void Unbind()
        {
            if (owner != null) owner.PermittedEvent -= OnEvent;
            if (communication != null) communication.PermittedEvent -= OnMessage;
            communication = null;
            owner = null;
            for (var i = folds.Count - 1; i >= 0; i--) Remove(i);
        }
        /// <summary>
        /// A second call is harmless, since the references are already null and the fold list is
        /// empty.
        /// </summary>
        void OnDisable() { Unbind(); }
        void OnDestroy() { Unbind(); }

        /// <summary>
        /// Per-kill animation record; started is real time since startup, and match ties the fold
        /// to the match it belongs to.
        /// </summary>
        sealed class Fold { public string bodyId, match; public bool selfVictim; public GameObject root; public SpriteRenderer renderer, mark; public AudioSource sound; public double started; }
    }
}
