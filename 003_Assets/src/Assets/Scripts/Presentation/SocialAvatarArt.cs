/*
 * Reskins a networked character for social sessions and adds small motion effects. Awake caches
 * the Visual child's animator and renderer, plus their original controller, material, scale and
 * rotation. When the actor id or cosmetic index changes, LateUpdate swaps in the catalog
 * controller and palette material, tints by index and places a stitch mark. Every frame it also
 * applies a squash pulse after Impulse and a lean from horizontal velocity. OnDestroy restores the
 * cached originals. A static table records each actor's cosmetic index for lookup.
 */
using System.Collections.Generic;
using Actor.Characters;
using Actor.Networking;
using Actor.UI;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed class SocialAvatarArt : MonoBehaviour
    {
        NetworkCharacter character;
        Animator animator;
        SpriteRenderer renderer;
        SpriteRenderer mark;
        RuntimeAnimatorController previousController;
        Material previousMaterial;
        MaterialPropertyBlock properties;
        string appliedId;
        int appliedIndex = -1;
        Vector3 originalScale;
        Quaternion restingRotation;
        CharacterAnimationView motionView;
        float lean;
        double impulseUntil;
        /// <summary>
        /// Shared by all instances. New ids are added only while fewer than 64 are stored, but
        /// known ids always update; ClearCosmetics empties it.
        /// </summary>
        static readonly Dictionary<string, int> cosmetics = new Dictionary<string, int>();
        internal static void ClearCosmetics() => cosmetics.Clear();
        internal static bool TryCosmetic(string actor, out int index) =>
            cosmetics.TryGetValue(actor, out index);

        public void Impulse()
        {
            // Starts a 0.14 s pulse measured in real time since startup; under reduced motion the
            // call does nothing.
            if (!ArenaUI.ReducedMotion)
                impulseUntil = Time.realtimeSinceStartupAsDouble + 0.14d;
        }

        /// <summary>
        /// The index is clamped to 0..5, so any out-of-range index reuses an end colour of the
        /// six-entry palette.
        /// </summary>
        public static Color Fabric(int index)
        {
            ColorUtility.TryParseHtmlString(
                new[] { "#95B6A4", "#D9947E", "#A7ACC9", "#E9C781",
                    "#B5C0C2", "#819CA7" }[Mathf.Clamp(index, 0, 5)],
                out Color color);
            return color;
        }

        void Awake()
        {
            character = GetComponent<NetworkCharacter>();
            Transform visual = transform.Find("Visual");
            // Without a Visual child, renderer stays null and LateUpdate returns immediately each
            // frame.
            if (visual == null) return;
            animator = visual.GetComponent<Animator>();
            renderer = visual.GetComponent<SpriteRenderer>();
            if (animator != null) previousController = animator.runtimeAnimatorController;
            if (renderer != null) previousMaterial = renderer.sharedMaterial;
            motionView = visual.GetComponent<CharacterAnimationView>();
            originalScale = visual.localScale;
            restingRotation = visual.localRotation;
        }

        void LateUpdate()
        {
            if (character == null || !character.IsSpawned || renderer == null ||
                animator == null) return;
            if (!SocialVisibilitySystem.IsSocial(character.NetworkManager)) return;
            var catalog = AtmosphericArtCatalog.Load();
            string id = character.AuthoritativeActorId;
            if (catalog == null || string.IsNullOrEmpty(id)) return;
            int index = character.CosmeticIndex;
            // The reskin runs only when the id or index changes, not every frame.
            if (appliedId != id || appliedIndex != index)
            {
                appliedId = id;
                appliedIndex = index;
                if (cosmetics.Count < 64 || cosmetics.ContainsKey(id))
                    cosmetics[id] = index;
                // The current state is captured before the controller swap and replayed at its
                // normalized time wrapped into 0..1, so the new controller continues that state
                // instead of restarting from the beginning.
                var state = animator.GetCurrentAnimatorStateInfo(0);
                animator.runtimeAnimatorController = catalog.characterController;
                animator.Play(state.fullPathHash, 0, state.normalizedTime % 1f);
                renderer.sharedMaterial = catalog.paletteMaterial;
                if (motionView != null) motionView.RespectReducedIdleMotion = true;
                properties ??= new MaterialPropertyBlock();
                // Existing block values are read first, so only _SkinColor changes.
                renderer.GetPropertyBlock(properties);
                properties.SetColor("_SkinColor", Fabric(index));
                renderer.SetPropertyBlock(properties);
                if (mark == null)
                {
                    GameObject markObject = new GameObject("Cosmetic Stitch");
                    markObject.transform.SetParent(renderer.transform, false);
                    mark = markObject.AddComponent<SpriteRenderer>();
                }
                // The raw cosmetic index is used as the array position here, unlike Fabric, which
                // clamps it.
                mark.sprite = catalog.identityMarks[index];
                mark.sortingLayerID = renderer.sortingLayerID;
                mark.sortingOrder = renderer.sortingOrder + 1;
                mark.transform.localPosition = new Vector3(0f, .39f, -.001f);
                mark.transform.localScale = Vector3.one * .45f;
            }
            // The pulse rises from 0 to 1 and back to 0 as the remaining time goes from 0.14 to 0.
            // For example, 0.07 s left gives sin(0.5π) = 1, the full 4.5% wider and 3.5% shorter
            // squash; after expiry it is 0 and the original scale applies.
            float pulse = Mathf.Sin(Mathf.Clamp01(
                (float)((impulseUntil - Time.realtimeSinceStartupAsDouble) / .14d)) * Mathf.PI);
            renderer.transform.localScale = Vector3.Scale(originalScale,
                new Vector3(1f + .045f * pulse, 1f - .035f * pulse, 1f));
            // Up to 2.2 degrees, scaled by the speed fraction and opposite in sign to velocity.x;
            // the 0.01 floor avoids dividing by a zero MaxSpeed.
            float target = -2.2f * Mathf.Clamp(
                character.Velocity.x / Mathf.Max(.01f, character.MaxSpeed), -1f, 1f);
            // Exponential smoothing that closes the same share of the gap per second at any frame
            // rate; reduced motion sets lean straight to 0.
            lean = ArenaUI.ReducedMotion ? 0f : Mathf.Lerp(lean, target,
                1f - Mathf.Exp(-12f * Time.deltaTime));
            renderer.transform.localRotation = restingRotation * Quaternion.Euler(0f, 0f, lean);
            FacingDirection facing = character.Facing;
            // The mark shows only while the body renderer is visible and the character is not
            // facing Up, UpLeft or UpRight.
            mark.enabled = renderer.enabled && renderer.gameObject.activeInHierarchy &&
                facing != FacingDirection.Up && facing != FacingDirection.UpLeft &&
                facing != FacingDirection.UpRight;
        }

        void OnDestroy()
        {
            if (animator != null) animator.runtimeAnimatorController = previousController;
            if (motionView != null) motionView.RespectReducedIdleMotion = false;
            if (renderer != null)
            {
                renderer.sharedMaterial = previousMaterial;
                // Clearing the property block removes the skin tint applied in LateUpdate.
                renderer.SetPropertyBlock(null);
                renderer.transform.localScale = originalScale;
                renderer.transform.localRotation = restingRotation;
            }
            if (mark != null) Destroy(mark.gameObject);
        }
    }
}
