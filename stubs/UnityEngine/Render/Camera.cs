// Stand-in for Unity's engine (UnityEngine): cameras (real projection maths, rendering draws nothing), lights, GL, Graphics, command buffers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering {
    public enum CameraEvent { BeforeForwardAlpha = 16 }

    public class CommandBuffer {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        /// <summary>
        /// Records nothing. Unity queues the draw for the buffer to replay when it executes.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
    }
}

namespace UnityEngine {
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public class Camera : Behaviour {
        public delegate void CameraCallback(Camera cam);
        internal enum ProjectionMatrixMode { Explicit = 0, Implicit = 1, PhysicalPropertiesBased = 2 }

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        static readonly List<Camera> cameras = new List<Camera>();
        readonly Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>> commandBuffers = new Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>>();
        float? explicitAspect;
        Matrix4x4? explicitProjection;

        static Camera() { Host.Render += RenderFrame; }
        public Camera() { cameras.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0.02f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>
        /// This is always the full target or screen size. The stub has no viewport rect, whereas
        /// Unity scales pixelWidth and pixelHeight by the camera's rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect {
            get => explicitAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => explicitAspect = value;
        }

        internal ProjectionMatrixMode projectionMatrixMode => explicitProjection.HasValue ? ProjectionMatrixMode.Explicit : ProjectionMatrixMode.Implicit;

        public Matrix4x4 projectionMatrix {
            get {
                if (explicitProjection.HasValue) return explicitProjection.Value;
                float a = aspect;
                return orthographic
                    ? Matrix4x4.Ortho(-orthographicSize * a, orthographicSize * a, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                    : Matrix4x4.Perspective(fieldOfView, a, nearClipPlane, farClipPlane);
            }
            set => explicitProjection = value;
        }

        public void ResetProjectionMatrix() { explicitProjection = null; }

        // View space looks down -z: the inverse of the unscaled camera pose with z flipped.
        public Matrix4x4 worldToCameraMatrix {
            get {
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public static Camera main {
            get {
                foreach (Camera camera in allCameras) if (camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }

        public static Camera current { get; private set; }

        public static Camera[] allCameras {
            get {
                cameras.RemoveAll(c => c == null);
                return cameras.Where(c => c.isActiveAndEnabled).ToArray();
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position) {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = Multiply(projectionMatrix, new Vector4(view.x, view.y, view.z, 1f));
            if (clip.w == 0f) clip.w = 1e-6f;
            return new Vector3((clip.x / clip.w + 1f) * 0.5f * pixelWidth, (clip.y / clip.w + 1f) * 0.5f * pixelHeight, -view.z);
        }

        // Starts on the near plane, as Unity's does.
        public Ray ScreenPointToRay(Vector3 pos) {
            Vector3 near, far;
            ViewRay(pos, out near, out far);
            Matrix4x4 toWorld = cameraToWorldMatrix;
            Vector3 origin = toWorld.MultiplyPoint3x4(near);
            return new Ray(origin, (toWorld.MultiplyPoint3x4(far) - origin).normalized);
        }

        // The view-space points that project to a screen point on the near and on the far plane.
        void ViewRay(Vector3 screen, out Vector3 near, out Vector3 far) {
            float x = pixelWidth > 0 ? screen.x / pixelWidth * 2f - 1f : 0f;
            float y = pixelHeight > 0 ? screen.y / pixelHeight * 2f - 1f : 0f;
            Matrix4x4 inverse = projectionMatrix.inverse;
            near = Unproject(inverse, new Vector4(x, y, -1f, 1f));
            far = Unproject(inverse, new Vector4(x, y, 1f, 1f));
        }

        static Vector3 Unproject(Matrix4x4 inverse, Vector4 ndc) {
            Vector4 v = Multiply(inverse, ndc);
            return v.w == 0f ? new Vector3(v.x, v.y, v.z) : new Vector3(v.x / v.w, v.y / v.w, v.z / v.w);
        }

        static Vector4 Multiply(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        /// <summary>
        /// Buffers are only stored by event, and Render never executes them. Unity runs them at
        /// that point of the camera's rendering.
        /// </summary>
        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) {
            List<Rendering.CommandBuffer> list;
            if (!commandBuffers.TryGetValue(evt, out list)) commandBuffers[evt] = list = new List<Rendering.CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) {
            List<Rendering.CommandBuffer> list;
            if (commandBuffers.TryGetValue(evt, out list)) list.Remove(buffer);
        }

        // Nothing is drawn: the callbacks run and a solid-colour target is cleared to the background.
        public void Render() {
            Camera previous = current;
            current = this;
            try {
                Invoke(onPreCull);
                Invoke(onPreRender);
                if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Clear(backgroundColor);
                Invoke(onPostRender);
            } finally {
                current = previous;
            }
        }

        void Invoke(CameraCallback callback) {
            if (callback == null) return;
            foreach (CameraCallback handler in callback.GetInvocationList()) {
                try { handler(this); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // Once a frame after LateUpdate (Host.Render), as the engine does: every enabled camera renders, by depth.
        static void RenderFrame() {
            foreach (Camera camera in allCameras.OrderBy(c => c.depth)) if (camera != null && camera.isActiveAndEnabled) camera.Render();
        }
    }

    public class Light : Behaviour {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class Graphics {
        /// <summary>
        /// The empty body queues nothing. Unity adds the mesh to that frame's rendering.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
    }

    public sealed class GL {
        public const int TRIANGLES = 4;
        public const int LINES = 1;

        public static bool wireframe { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// PushMatrix and PopMatrix here do not save or restore modelview or the projection, unlike
        /// Unity's. All of the drawing calls below are empty as well.
        /// </summary>
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
