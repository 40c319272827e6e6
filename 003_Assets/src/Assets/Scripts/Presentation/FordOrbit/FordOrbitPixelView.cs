/*
 * Renders the scene camera into a small, point-filtered render texture and shows it, enlarged, on
 * a quad seen by a second orthographic camera, so each texture pixel covers a square block of
 * screen pixels. Initialize must run first: it hides layer 29 from the scene camera and builds the
 * display camera and quad. LateUpdate polls the screen size, and Resize rebuilds the texture and
 * refits the quad only when it changes.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Actor.Presentation.FordOrbit
{
    /// <summary>
    /// Renders the ordinary perspective world at a fixed site-plan density into
    /// a paper texture, then prints that texture on the glass display.  The
    /// camera's vertical field of view is deliberately unchanged; only the
    /// number of sampled picture pixels follows the window size.
    /// </summary>
    public sealed class FordOrbitPixelView : MonoBehaviour
    {
        /// <summary>
        /// Layer for the quad; only the display camera sees it.
        /// </summary>
        private const int PaperLayer = 29;
        private const float PreferredGridHeight = 252f;

        private Camera sceneCamera;
        private Camera display;
        private Material ink;
        private Transform paper;
        private RenderTexture page;
        private int width;
        private int height;
        private int lastScreenWidth;
        private int lastScreenHeight;

        public void Initialize(Camera source)
        {
            sceneCamera = source;
            source.cullingMask &= ~(1 << PaperLayer);

            display = new GameObject("Pixel output").AddComponent<Camera>();
            display.transform.SetParent(transform, false);
            // Placed far below the scene; orthographic size 0.5 makes its view 1 unit tall, and
            // the quad at z 1 lies between the 0.1 and 2 clip planes.
            display.transform.localPosition = Vector3.down * 1000f;
            display.clearFlags = CameraClearFlags.SolidColor;
            display.backgroundColor = Color.black;
            display.cullingMask = 1 << PaperLayer;
            // Draws after the scene camera.
            display.depth = source.depth + 1f;
            display.orthographic = true;
            display.orthographicSize = 0.5f;
            display.nearClipPlane = 0.1f;
            display.farClipPlane = 2f;
            display.allowHDR = display.allowMSAA = false;
            display.useOcclusionCulling = false;

            var sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sheet.name = "Village print";
            sheet.layer = PaperLayer;
            // Removed so the quad takes no part in physics queries.
            Collider quadCollider = sheet.GetComponent<Collider>();
            quadCollider.enabled = false;
            Object.Destroy(quadCollider);
            paper = sheet.transform;
            paper.SetParent(display.transform, false);
            var quad = sheet.GetComponent<MeshRenderer>();
            quad.shadowCastingMode = ShadowCastingMode.Off;
            quad.receiveShadows = false;

            ink = new Material(Resources.Load<Shader>("FordOrbit/VillagePrint"));
            ink.SetTexture("_Pigments",
                Resources.Load<Texture2D>("FordOrbit/DuskPigments"));
            quad.sharedMaterial = ink;
            FollowScreenSize();
        }

        private void LateUpdate()
        {
            FollowScreenSize();
        }

        private void FollowScreenSize()
        {
            if (lastScreenWidth == Screen.width &&
                lastScreenHeight == Screen.height) return;
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            Resize(lastScreenWidth, lastScreenHeight);
        }

        /// <summary>Print exactly the full-screen picture area at a compact grid.</summary>
        public void Resize(int outputWidth, int outputHeight)
        {
            outputWidth = Mathf.Max(1, outputWidth);
            outputHeight = Mathf.Max(1, outputHeight);
            // Nothing to do when a page exists and the size is unchanged.
            if (page && outputWidth == width && outputHeight == height) return;
            width = outputWidth;
            height = outputHeight;

            // Preserve the field of view, including a maximised
            // window, while snapping full-screen printing to a crisp grid.
            int subpixels = Mathf.Max(1,
                Mathf.RoundToInt(height / PreferredGridHeight));
            // Rounded up so the page covers the screen; 1366 × 1000 gives 4 subpixels and a 342 ×
            // 250 page.
            int pageWidth = (width + subpixels - 1) / subpixels;
            int pageHeight = (height + subpixels - 1) / subpixels;
            // Reallocated only when the page size changes, and then the scene camera's target and
            // the quad's texture are switched to the new page.
            if (!page || page.width != pageWidth || page.height != pageHeight)
            {
                ReleasePage();
                page = new RenderTexture(pageWidth, pageHeight, 24,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "Ford village pixels",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    antiAliasing = 1,
                    useMipMap = false,
                    autoGenerateMips = false
                };
                page.Create();
                sceneCamera.targetTexture = page;
                ink.mainTexture = page;
            }

            // The scene camera's aspect follows the page; its field of view is left as set.
            sceneCamera.aspect = (float)pageWidth / pageHeight;
            display.aspect = (float)width / height;
            // Quad height is page rows times subpixels over screen height, 1 when exact. With 342
            // × 4 = 1368 columns on a 1366 screen the quad is 1.368 wide and moved right by 0.001,
            // so its left edge meets the screen's left edge and the spare pixels fall off the
            // right.
            paper.localScale = new Vector3((float)(pageWidth * subpixels) / height,
                (float)(pageHeight * subpixels) / height, 1f);
            paper.localPosition = new Vector3(
                (pageWidth * subpixels - width) * 0.5f / height,
                (pageHeight * subpixels - height) * 0.5f / height, 1f);
        }

        private void ReleasePage()
        {
            if (!page) return;
            // The camera is detached before the texture it renders into is released.
            if (sceneCamera) sceneCamera.targetTexture = null;
            page.Release();
            Object.Destroy(page);
        }

        private void OnDestroy()
        {
            ReleasePage();
            if (ink) Object.Destroy(ink);
        }
    }
}
