// Stand-in for Unity's rendering side (Renderer, TrailRenderer, Material, RenderTexture, GL, Camera, Screen,
// QualitySettings): plain state, nothing is drawn.
namespace UnityEngine
{
    public class Material : Object
    {
    }

    public class RenderTexture : Object
    {
        public static RenderTexture active;

        static RenderTexture()
        {
            Engine.OnReset += () => active = null;
        }
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;

        // Removes the trail's points; no points are kept here.
        public void Clear()
        {
        }
    }

    public static class GL
    {
        // Clears the active render texture; there is no picture to clear here.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }

    public static class Screen
    {
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;

        static QualitySettings()
        {
            Engine.OnReset += () => vSyncCount = 1;
        }
    }

    // A camera looks along +z; the screen maps PixelsPerUnit pixels to a world unit around the screen's centre.
    public class Camera : Behaviour
    {
        private const float PixelsPerUnit = 100f;

        public float nearClipPlane = 0.3f;

        public static Camera main
        {
            get
            {
                foreach (Component c in Engine.AllComponents)
                {
                    if (c is Camera cam && cam != null && cam.isActiveAndEnabled && cam.CompareTag("MainCamera"))
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 eye = transform.position;
            return new Vector3((world.x - eye.x) * PixelsPerUnit + Screen.width / 2f,
                (world.y - eye.y) * PixelsPerUnit + Screen.height / 2f, world.z - eye.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            Vector3 eye = transform.position;
            return new Vector3((screen.x - Screen.width / 2f) / PixelsPerUnit + eye.x,
                (screen.y - Screen.height / 2f) / PixelsPerUnit + eye.y, screen.z + eye.z);
        }
    }
}
