using System.Collections;
using System.IO;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        // The screen proof (--ford-screen-proof DIR): photographs the room, the village and eight views around it.
        internal IEnumerator CaptureOnlineViews(string directory) => new ld(0) { bde = this, directory = directory };

        // The other half of the photographing iterator: its state (bdc), current value (bdd), village (bde), camera (bdf),
        // deadline for the peers (bdg) and view number (bdh).
        private sealed partial class ld
        {
            /// <summary>
            /// CaptureOnlineViews starts this state at 0.
            /// </summary>
            private int bdc;
            private object bdd;
            internal FordVillage bde;
            private kk bdf;
            private float bdg;
            private int bdh;
            internal string directory;

            public ld(int state) { bdc = state; }

            /// <summary>
            /// Disposing sets the state to -2.
            /// </summary>
            void System.IDisposable.Dispose() { bdc = -2; }
        }

        // Photographs the screen into its directory.
        private sealed class kk
        {
            public string directory;

            // Takes <directory>/<name>.png at the end of this frame; the iterator yields what this returns.
            public object bca(string name)
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(directory, name + ".png"));
                // Yielding this holds the iterator until the frame ends, so the view is not moved
                // before the shot is taken.
                return new WaitForEndOfFrame();
            }
        }
    }
}
