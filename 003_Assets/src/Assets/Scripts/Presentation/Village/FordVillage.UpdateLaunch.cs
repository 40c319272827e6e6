using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        // Started by FordUpdater with --ford-update-launch TOKEN, the new version confirms that its village has loaded with the
        // one-byte receipt TEMP/FordVillageAck-TOKEN/launched (the updater makes the folder, and rolls back without the receipt).
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ConfirmUpdateLaunch()
        {
            var arguments = Environment.GetCommandLineArgs();
            var argument = Array.IndexOf(arguments, "--ford-update-launch");
            // The flag must be followed by a 32-hex-digit token in the "N" Guid form. Anything
            // else is ignored, which also keeps path separators out of the receipt path.
            if (argument < 0 || argument + 1 >= arguments.Length || !Guid.TryParseExact(arguments[argument + 1], "N", out _)) return;
            var village = FindFirstObjectByType<FordVillage>();
            if (village) village.StartCoroutine(village.UpdateLaunched(arguments[argument + 1]));
        }

        private IEnumerator UpdateLaunched(string token)
        {
            while (library.Count == 0) yield return null;
            // A missing folder makes WriteAllBytes throw DirectoryNotFoundException, an
            // IOException. IO and access failures are logged, not rethrown.
            try { File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "FordVillageAck-" + token, "launched"), new byte[] { 1 }); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Debug.LogWarning("The update's receipt was not written: " + e.Message); }
        }
    }
}
