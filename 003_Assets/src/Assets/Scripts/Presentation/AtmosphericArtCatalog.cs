/*
 * Builds the crew's art catalog at runtime on the first call and caches it in a static field, so
 * every later call returns the same instance. The material uses the built-in sprite shader, and
 * the animator and sprites come from Resources/Arena.
 */
using UnityEngine;

namespace Actor.Presentation
{
    /// <summary>The crew's art: the palette material, the character animator, the six identity marks and the three frames of the mantle fold (Resources/Arena).</summary>
    public sealed class AtmosphericArtCatalog : ScriptableObject
    {
        public Material paletteMaterial;
        public RuntimeAnimatorController characterController;
        public Sprite[] identityMarks;
        public Sprite[] folds;
        static AtmosphericArtCatalog loaded;

        public static AtmosphericArtCatalog Load()
        {
            if (loaded != null) return loaded;
            loaded = CreateInstance<AtmosphericArtCatalog>();
            loaded.paletteMaterial = new Material(Shader.Find("Sprites/Default"));
            // Takes the first non-null animator controller found under Resources/Arena, or null
            // when there is none.
            loaded.characterController = System.Array.Find(Resources.LoadAll<RuntimeAnimatorController>("Arena"), c => c != null);
            loaded.identityMarks = new Sprite[6];
            // Loads Mark0 to Mark5. A sprite that is absent leaves a null entry, and the folds
            // below behave the same way.
            for (int i = 0; i < 6; i++) loaded.identityMarks[i] = Resources.Load<Sprite>("Arena/Mark" + i);
            loaded.folds = new Sprite[3];
            for (int i = 0; i < 3; i++) loaded.folds[i] = Resources.Load<Sprite>("Arena/Fold" + i);
            return loaded;
        }
    }
}
