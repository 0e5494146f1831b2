// Stand-in for the Unity engine: orthographic cameras. Render draws no sprites: it only clears the target to the
// background colour.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed partial class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float orthographicSize { get; set; } = 5;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1 : (float)pixelWidth / pixelHeight;

        public static Camera main
        {
            get { foreach (Camera c in FindObjectsOfType<Camera>()) if (c.CompareTag("MainCamera")) return c; return null; }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float h = orthographicSize, w = h * aspect;
            return new Vector3((d.x / w * 0.5f + 0.5f) * pixelWidth, (d.y / h * 0.5f + 0.5f) * pixelHeight, d.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = orthographicSize, w = h * aspect;
            Vector3 c = transform.position;
            return new Vector3(c.x + (position.x / pixelWidth - 0.5f) * 2 * w, c.y + (position.y / pixelHeight - 0.5f) * 2 * h, c.z + position.z);
        }

        public void Render()
        {
            if (targetTexture == null || clearFlags != CameraClearFlags.SolidColor) return;
            Color32 bg = backgroundColor;
            for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = bg;
        }
    }
}
