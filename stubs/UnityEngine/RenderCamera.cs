// Stand-in (Unity): Camera (real projection: WorldToScreenPoint and ScreenPointToRay are exact inverses,
// perspective or orthographic; nothing is drawn) and Light (plain: keeps its values).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        static readonly List<Camera> made = new List<Camera>();
        public Camera() { made.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        float? aspectSet;
        /// <summary>Width over height: the set value, else that of the target texture or screen.</summary>
        public float aspect { get { return aspectSet ?? (float)pixelWidth / pixelHeight; } set { aspectSet = value; } }
        public void ResetAspect() { aspectSet = null; }
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        bool Live { get { return !destroyed && gameObject != null && enabled && gameObject.activeInHierarchy; } }
        static void Prune() { made.RemoveAll(c => c == null); }
        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get { Prune(); foreach (var c in made) if (c.Live && c.gameObject.CompareTag("MainCamera")) return c; return null; }
        }
        public static Camera current { get; private set; }
        public static Camera[] allCameras { get { Prune(); var l = new List<Camera>(); foreach (var c in made) if (c.Live) l.Add(c); l.Sort((a, b) => a.depth.CompareTo(b.depth)); return l.ToArray(); } }
        public static int allCamerasCount { get { return allCameras.Length; } }

        /// <summary>Nothing is drawn: the callbacks run and a target texture is cleared as the clear flags say.</summary>
        public void Render()
        {
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPreRender?.Invoke(this);
                if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Clear(backgroundColor);
                onPostRender?.Invoke(this);
            }
            finally { current = null; }
        }
        /// <summary>Host: renders every enabled camera in depth order, as the end of a Unity frame does.</summary>
        public static void RenderAll() { foreach (var c in allCameras) c.Render(); }

        // Camera space: x right, y up, z forward (the view direction), in world units.
        Vector3 ToView(Vector3 world) { return Quaternion.Inverse(transform.rotation) * (world - transform.position); }
        Vector3 FromView(Vector3 view) { return transform.position + transform.rotation * view; }
        float HalfH(float viewZ) { return orthographic ? orthographicSize : viewZ * (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0); }

        /// <summary>Viewport (0..1 across the view; z = distance along the view axis) of a world point.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            float hh = orthographic ? orthographicSize : HalfH(1f) * v.z, hw = hh * aspect;
            return new Vector3(0.5f + 0.5f * v.x / hw, 0.5f + 0.5f * v.y / hh, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfH(position.z), hw = hh * aspect;
            return FromView(new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, position.z));
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z); }
        public Vector3 ViewportToScreenPoint(Vector3 position) { return new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z); }
        /// <summary>The ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.rotation * Vector3.forward : near - transform.position;
            return new Ray(near, dir);
        }
        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
    }
}
