// Stand-in for the Unity engine: orthographic cameras drawing to the screen. Nothing is drawn, so Render does nothing.
namespace UnityEngine
{
    public sealed partial class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float orthographicSize { get; set; } = 5;
        public RenderTexture targetTexture { get; set; }
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>
        /// Ignores camera rotation and viewport rect, unlike Unity, whose projection applies both.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float h = orthographicSize, w = h * aspect;
            return new Vector3((d.x / w * 0.5f + 0.5f) * Screen.width, (d.y / h * 0.5f + 0.5f) * Screen.height, d.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = orthographicSize, w = h * aspect;
            Vector3 c = transform.position;
            return new Vector3(c.x + (position.x / Screen.width - 0.5f) * 2 * w, c.y + (position.y / Screen.height - 0.5f) * 2 * h, c.z + position.z);
        }

        public void Render() { }
    }
}
