/*
 * Reskins a spawned social body with a fixed catalog sprite, the palette material, the cosmetic
 * tint and a stitch mark. It reapplies these only when the victim id or cosmetic index changes.
 * Every frame it hides the sprite and mark while SocialKillPresentation reports the body as
 * animating.
 */
using Actor.Networking;
using UnityEngine;

namespace Actor.Presentation
{
    [RequireComponent(typeof(SocialBody))]
    public sealed class SocialBodyArt : MonoBehaviour
    {
        SocialBody body;
        SpriteRenderer view;
        SpriteRenderer mark;
        string applied;
        int appliedIndex = -1;

        void Awake()
        {
            body = GetComponent<SocialBody>();
            // The first SpriteRenderer found, which may be on this object itself; it is looked up
            // once, before the mark child exists.
            view = GetComponentInChildren<SpriteRenderer>();
        }

        void LateUpdate()
        {
            if (view == null || body == null || !body.IsSpawned) return;
            var catalog = AtmosphericArtCatalog.Load();
            if (catalog == null) return;
            if (applied != body.VictimId || appliedIndex != body.CosmeticIndex)
            {
                applied = body.VictimId;
                appliedIndex = body.CosmeticIndex;
                // Sprite, colour and transform are reset on each change, overwriting any earlier
                // settings on the view.
                view.sprite = catalog.folds[2];
                view.sharedMaterial = catalog.paletteMaterial;
                view.color = Color.white;
                view.transform.localRotation = Quaternion.identity;
                view.transform.localScale = Vector3.one;
                view.transform.localPosition = Vector3.zero;
                // Order -1 puts the body below order-0 sprites on the same sorting layer.
                view.sortingOrder = -1;
                if (mark == null)
                {
                    GameObject markObject = new GameObject("Cosmetic Stitch");
                    markObject.transform.SetParent(view.transform, false);
                    markObject.transform.localPosition = new Vector3(.13f, -.10f, -.001f);
                    markObject.transform.localScale = Vector3.one * .28f;
                    mark = markObject.AddComponent<SpriteRenderer>();
                    mark.sortingOrder = 0;
                }
                // The raw cosmetic index is used as the identityMarks position, while Fabric
                // clamps it.
                mark.sprite = catalog.identityMarks[appliedIndex];
                // A fresh block replaces any earlier one, so _SkinColor is the only property set
                // on the view.
                var properties = new MaterialPropertyBlock();
                properties.SetColor("_SkinColor", SocialAvatarArt.Fabric(appliedIndex));
                view.SetPropertyBlock(properties);
            }
            // Checked every frame, outside the change block, so the body shows again as soon as
            // its kill animation ends.
            view.enabled = !SocialKillPresentation.IsAnimating(body.BodyId);
            if (mark != null) mark.enabled = view.enabled;
        }
    }
}
