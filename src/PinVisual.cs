/*
 * Vetoes editor part deletion through Harmony prefixes, and replaces a part's own model with a
 * generated pin or sphere visual. PinDeletionHooks.Install patches two EditorLogic deletion
 * methods. Each prefix returns false, which skips the stock deletion, when
 * ReferenceImageController or the active RulerController refuses. PinVisual.Build hides the part's
 * own renderers and colliders, parents a generated mesh, material and collider under the model,
 * and makes that collider the part's collider. SetColor marks the appearance dirty, and ApplyColor
 * writes the color out from Build and from every editor LateUpdate.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CraftSettings
{
    internal static class PinDeletionHooks
    {
        /// <summary>
        /// Set only after both Patch calls return, so an exception leaves it false and a later
        /// Install call tries again; the exception is logged, not rethrown.
        /// </summary>
        private static bool ready;
        public static void Install()
        {
            if (ready)
                return;
            try
            {
                var harmony = new Harmony("CraftSettings.PinDeletion");
                // Harmony binds the prefix parameter __0 to the patched method's first argument by
                // position.
                harmony.Patch(AccessTools.Method(typeof(EditorLogic), "DeletePart",
                        new Type[] { typeof(Part) }),
                    new HarmonyMethod(typeof(PinDeletionHooks), "BeforeDelete"));
                harmony.Patch(AccessTools.Method(typeof(EditorLogic), "DestroySelectedPart",
                        Type.EmptyTypes),
                    new HarmonyMethod(typeof(PinDeletionHooks), "BeforeSelected"));
                ready = true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// True lets the stock deletion run. The ruler is asked only after the reference check
        /// passes, and with no active ruler only the reference check decides.
        /// </summary>
        private static bool BeforeDelete(Part __0)
        {
            return ReferenceImageController.CanDeleteReference(__0)
                   && (RulerController.Active == null
                       || RulerController.Active.BeforeNativeDelete(__0));
        }

        /// <summary>
        /// DestroySelectedPart takes no argument, so the prefix applies the same vetoes to the
        /// currently selected part.
        /// </summary>
        private static bool BeforeSelected()
        {
            return BeforeDelete(EditorLogic.SelectedPart);
        }
    }

    /// <summary>
    /// A large execution order makes this LateUpdate run after lower-ordered scripts' LateUpdate,
    /// so its color write lands after theirs.
    /// </summary>
    [DefaultExecutionOrder(32510)]
    public sealed class PinVisual : MonoBehaviour
    {
        /// <summary>
        /// The mesh, material and pin object are created here and freed on a shape switch or in
        /// OnDestroy.
        /// </summary>
        private Mesh mesh;
        private Material material;
        private GameObject pin;

        // Pin and handle share this component. Switching the shape recreates
        // the visual, collider and highlighter.
        private bool sphereShape;
        private MeshRenderer pinRenderer;
        private Color desiredColor;
        /// <summary>
        /// The renderer material seen at the last apply; if something swaps it, ApplyColor runs
        /// again even when not dirty.
        /// </summary>
        private Material appliedRendererMaterial;
        private bool appearanceDirty = true;
        private readonly MaterialPropertyBlock appearance =
            new MaterialPropertyBlock();

        /// <summary>
        /// A non-negative index steps hue by 0.381966 per index from 0.08, wrapped into 0..1: index
        /// 0 gives 0.08, index 1 gives 0.462, index 3 gives 0.226. A negative index is replaced by
        /// an FNV-1a hash of group modulo 4096, so equal group names get equal colors; a null group
        /// hashes like an empty one.
        /// </summary>
        public static Color PairColor(int index, string group)
        {
            if (index < 0)
            {
                // The hash multiply must wrap rather than throw in a checked build.
                unchecked
                {
                    uint hash = 2166136261u;
                    foreach (char c in group ?? "")
                        hash = (hash ^ c) * 16777619u;
                    index = (int)(hash % 4096u);
                }
            }
            return Color.HSVToRGB(Mathf.Repeat(0.08f + index * 0.38196602f, 1f),
                0.78f, 1.0f);
        }

        public void Build(Part part, Color color, bool sphere)
        {
            // When HideOutsideEditor returns true, nothing is built or recolored.
            if (HelperVisualSafety.HideOutsideEditor(part))
                return;

            // Destroy is deferred to the end of the frame, so the pin is deactivated first to stop
            // it rendering now. The fields are cleared so the block below rebuilds with the new
            // shape.
            if (pin != null && sphereShape != sphere)
            {
                pin.SetActive(false);
                Destroy(pin);
                Destroy(mesh);
                Destroy(material);
                pin = null;
                mesh = null;
                material = null;
                pinRenderer = null;
                appliedRendererMaterial = null;
                appearanceDirty = true;
            }

            if (pin == null)
            {
                sphereShape = sphere;
                // Falls back to the part root when there is no "model" child.
                var model = part.FindModelTransform("model");
                if (model == null)
                    model = part.transform;
                // Only renderers whose nearest Part is this part are disabled, so attached child
                // parts nested under the model stay visible.
                foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                    if (renderer.GetComponentInParent<Part>() == part)
                        renderer.enabled = false;
                foreach (var collider in model.GetComponentsInChildren<UnityEngine.Collider>())
                    if (collider.GetComponentInParent<Part>() == part)
                        collider.enabled = false;

                pin = new GameObject("CraftSettings.Pin");
                pin.layer = part.gameObject.layer;
                pin.transform.SetParent(model, false);
                // Inverse lossy scale keeps pin sizes in world units; a model at scale 2 gives the
                // pin a local scale of 0.5.
                Vector3 scale = model.lossyScale;
                pin.transform.localScale = new Vector3(
                    1.0f / scale.x, 1.0f / scale.y, 1.0f / scale.z);

                mesh = sphere ? BuildSphereMesh() : BuildMesh();
                pin.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Falls back to Standard when the KSP/Diffuse shader cannot be found.
                var shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Standard");
                material = new Material(shader);
                pinRenderer = pin.AddComponent<MeshRenderer>();
                pinRenderer.sharedMaterial = material;
                if (sphere)
                {
                    var collider = pin.AddComponent<SphereCollider>();
                    collider.radius = CircleHandleGeometry.Radius;
                    // Lift it from the seam so the editor's mouse raycast
                    // reaches the raised sphere before selecting the tail.
                    collider.center = new Vector3(0f, CircleHandleGeometry.Elevation, 0f);
                    // Editor picking and highlighting of the part now hit this collider, since the
                    // part's own colliders are disabled above.
                    part.collider = collider;
                }
                else
                {
                    var collider = pin.AddComponent<CapsuleCollider>();
                    // Y-axis capsule of height 0.24 centered at 0.12, spanning y 0 to 0.24 and
                    // covering the mesh's 0 to 0.23 profile.
                    collider.direction = 1;
                    collider.radius = 0.045f;
                    collider.height = 0.24f;
                    collider.center = new Vector3(0f, 0.12f, 0f);
                    part.collider = collider;
                }
                // Lets the highlighter pick up the new renderer in place of the disabled ones.
                part.RefreshHighlighter();
            }
            // Applied at once, so the color does not wait for the next LateUpdate.
            SetColor(color);
            ApplyColor();
        }

        public void Build(Part part, Color color)
        {
            Build(part, color, false);
        }

        public void SetColor(Color color)
        {
            // An unchanged color does not trigger a repaint.
            if (desiredColor.Equals(color))
                return;
            desiredColor = color;
            appearanceDirty = true;
        }

        private void LateUpdate()
        {
            // Stock highlighting and hover logic runs after Update and writes
            // renderer color. Run late and reapply only while in the VAB/SPH.
            if (HighLogic.LoadedSceneIsEditor)
                ApplyColor();
        }

        private void OnEnable()
        {
            // A repeated ApplyColor after restore prevents the temporary
            // default-white period without paying for this every LateUpdate.
            appearanceDirty = true;
        }

        /// <summary>
        /// Skips all work unless the color changed, the component was re-enabled, or the renderer's
        /// material was swapped. It then writes the color to the owned material, to whatever
        /// material is current, to the part's shared block and to this renderer's own block.
        /// </summary>
        private void ApplyColor()
        {
            if (pinRenderer == null)
                return;
            Material current = pinRenderer.sharedMaterial;
            if (!appearanceDirty && current == appliedRendererMaterial)
                return;

            if (material != null && !material.color.Equals(desiredColor))
                material.color = desiredColor;

            if (current != null && !current.color.Equals(desiredColor))
                current.color = desiredColor;

            // Stock Part.OnWillRenderObject stamps the same uniform even for
            // hidden parts and an explicitly disabled highlighter. Update that
            // shared block too so pins stay visible without changing its logic.
            var part = pinRenderer.GetComponentInParent<Part>();
            if (part != null)
                part.mpb.SetColor("_Color", desiredColor);

            // Reads the existing block first so that other properties already set on it are kept.
            pinRenderer.GetPropertyBlock(appearance);
            appearance.SetColor("_Color", desiredColor);
            pinRenderer.SetPropertyBlock(appearance);
            appliedRendererMaterial = current;
            appearanceDirty = false;
        }

        /// <summary>
        /// Normals come from the geometry data rather than being recalculated.
        /// </summary>
        private static Mesh BuildSphereMesh()
        {
            var data = CircleHandleGeometry.Create();
            var result = new Mesh { name = "CraftSettings.CircleHandleSphere" };
            result.vertices = data.Vertices;
            result.normals = data.Normals;
            result.triangles = data.Triangles;
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Builds a lathe from 9 profile rings of 20 vertices each, giving 180 vertices and 8 bands
        /// of 40 triangles. The zero radius in the first and last rings closes the tip and the top.
        /// </summary>
        private static Mesh BuildMesh()
        {
            float[] y = { 0.0f, 0.035f, 0.15f, 0.155f, 0.165f, 0.18f, 0.20f, 0.22f, 0.23f };
            float[] r = { 0.0f, 0.009f, 0.009f, 0.025f, 0.039f, 0.045f, 0.039f, 0.025f, 0.0f };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int ring = 0; ring < y.Length; ring++)
                for (int side = 0; side < 20; side++)
                {
                    float angle = Mathf.PI * 2.0f * side / 20.0f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * r[ring], y[ring], Mathf.Sin(angle) * r[ring]));
                }
            for (int ring = 0; ring < y.Length - 1; ring++)
                for (int side = 0; side < 20; side++)
                {
                    int a = ring * 20 + side;
                    // The modulo joins the last side back to side 0, closing each band.
                    int b = ring * 20 + (side + 1) % 20;
                    int c = a + 20, d = b + 20;
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(d);
                }
            var result = new Mesh { name = "CraftSettings.PinMesh" };
            result.SetVertices(vertices);
            result.SetTriangles(triangles, 0);
            result.RecalculateNormals();
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Meshes and materials created at runtime are not freed together with the GameObject, so
        /// each one is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (pin != null) Destroy(pin);
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
