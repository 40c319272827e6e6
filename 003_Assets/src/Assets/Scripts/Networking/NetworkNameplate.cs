using System.Collections.Generic;
using Actor.Presentation;
using Actor.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.Networking
{
    // A 2D tag above each LIVING player using the shared world-label layer, so
    // bodies stay identifiable in the arena. Every decision reads SYNCED state
    // (character name, spawned, the presentation position), so server and
    // clients derive the same answer with no added networking.
    [RequireComponent(typeof(NetworkCharacter))]
    public sealed class NetworkNameplate : MonoBehaviour
    {
        /// <summary>
        /// Enabled nameplates, added in OnEnable and removed in Release. LateUpdate stores indices
        /// into this list as SourceIndex and reads them back in the same pass, so the list must not
        /// change between gathering and write-back.
        /// </summary>
        static readonly List<NetworkNameplate> Active = new(8);

        // Scratch for the cluster pass, allocated once for eight labels and
        // reused in place, so arranging labels allocates nothing. Only the
        // locally VISIBLE subset is arranged, so too-crowded labels become
        // hidden rather than overlapped.
        static readonly NameplateLayoutRules.Entry[] Layout =
            new NameplateLayoutRules.Entry[NameplateLayoutRules.Capacity];

        // Arrange once per frame, whichever nameplate's LateUpdate runs first.
        static int layoutFrame = -1;

        NetworkCharacter character;
        Transform visual;
        Label label;

        void Awake()
        {
            character = GetComponent<NetworkCharacter>();
            visual = transform.Find("Visual");
        }

        void OnEnable()
        {
            Active.Add(this);
        }

        /// <summary>
        /// Returns true only when this body has a label that is still displayed after world
        /// placement. When the body is unspawned, hidden or unnamed, any existing label is hidden
        /// and the body takes no layout slot. The label is created once and re-added if the layer
        /// it sits in has changed.
        /// </summary>
        bool Prepare(VisualElement layer)
        {
            if (character == null || !character.IsSpawned || visual == null || !visual.gameObject.activeInHierarchy
                || string.IsNullOrEmpty(character.PlayerName))
            {
                if (label != null)
                {
                    ArenaUI.Show(label, false);
                }

                return false;
            }

            label ??= new Label { enableRichText = false, pickingMode = PickingMode.Ignore };

            if (label.parent != layer)
            {
                layer.Add(label);
            }

            label.AddToClassList("player-nameplate");
            label.text = character.PlayerName;

            // Anchor the label just above the body's presentation position.
            ArenaUI.WorldLabel(label, character.PresentationPosition + (Vector3.up * 1.1f), 88f);
            // A label that world placement left undisplayed is not arranged.
            return label.style.display.value != DisplayStyle.None;
        }

        void LateUpdate()
        {
            // Only the first nameplate to run LateUpdate in a frame arranges every label, and the
            // rest return here.
            if (layoutFrame == Time.frameCount)
            {
                return;
            }

            var layer = ArenaUI.WorldLayer;

            if (layer == null || layer.panel == null)
            {
                return;
            }

            // Set only after the layer check, so a frame in which the layer is missing or detached
            // is not marked as done.
            layoutFrame = Time.frameCount;

            // Gather the LOCALLY VISIBLE labels and their natural anchors, then
            // arrange the whole cluster once and write back only what the
            // layout kept, so no body's name ever covers another's.
            var count = 0;

            for (var i = 0; i < Active.Count; i++)
            {
                var live = Active[i];

                if (live == null || !live.isActiveAndEnabled || !live.Prepare(layer))
                {
                    continue;
                }

                if (count == Layout.Length)
                {
                    // Beyond the scratch capacity there is nothing to arrange;
                    // hide rather than overlap arbitrarily.
                    ArenaUI.Show(live.label, false);
                    continue;
                }

                Layout[count++] = new NameplateLayoutRules.Entry
                {
                    Id = live.character.NetworkObjectId,
                    SourceIndex = i,
                    X = live.label.style.left.value.value,
                    Y = live.label.style.top.value.value
                };
            }

            // Slots past count are cleared so entries from an earlier, larger frame are not left
            // in the shared array.
            for (var i = count; i < Layout.Length; i++)
            {
                Layout[i] = default;
            }

            NameplateLayoutRules.Arrange(Layout, count, layer.contentRect.width, layer.contentRect.height);

            for (var i = 0; i < count; i++)
            {
                var entry = Layout[i];
                // SourceIndex maps the arranged entry back to its nameplate. Active is unchanged
                // since the gather loop, so the index still points at the same component.
                var owner = Active[entry.SourceIndex];

                if (!entry.Placed)
                {
                    ArenaUI.Show(owner.label, false);
                    continue;
                }

                owner.label.style.left = entry.X;
                owner.label.style.top = entry.Y;
            }
        }

        void Release()
        {
            Active.Remove(this);
            // The label is dropped, and the next Prepare after re-enabling builds a fresh one.
            label?.RemoveFromHierarchy();
            label = null;
        }

        void OnDisable()
        {
            Release();
        }

        void OnDestroy()
        {
            Release();
        }
    }
}
