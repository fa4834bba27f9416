/*
 * Keeps a cache of up to 64 small preview textures keyed by a definition string, evicting the
 * least recently requested entry when full. Get registers or refreshes an entry and hands requests
 * to a CraftThumbnailRequests queue stamped with the current frame. Tick must be called
 * repeatedly; each call renders at most one pending entry. Render gathers meshes from a catalog
 * icon prefab or a live part, frames them with a hidden orthographic camera and draws them with
 * substitute Standard materials. Dispose releases every texture and the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace CraftSettings
{
    internal sealed class CraftPartThumbnails : IDisposable
    {
        /// <summary>
        /// Maximum number of cached entries; the 65th distinct definition evicts the front of the
        /// recency list.
        /// </summary>
        private const int Limit = 64;
        /// <summary>
        /// Both the camera culling mask and DrawMesh use this layer, so only the queued preview
        /// meshes show up in the image.
        /// </summary>
        private const int Layer = 31;
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly CraftThumbnailRequests requests = new CraftThumbnailRequests();
        /// <summary>
        /// Ordered by last use: the first node is the least recently used and the last is the most
        /// recent.
        /// </summary>
        private readonly LinkedList<Entry> recent = new LinkedList<Entry>();
        private Camera camera;
        private GameObject cameraObject;

        /// <summary>
        /// Returns null until Tick has rendered the entry, and keeps returning null if rendering
        /// failed or found nothing drawable.
        /// </summary>
        public Texture Get(string definition, AvailablePart info, Part fallback)
        {
            if (String.IsNullOrEmpty(definition)) return null;
            Entry entry;
            if (!entries.TryGetValue(definition, out entry))
            {
                // Eviction drops the pending request, releases the texture and removes the
                // dictionary key, so no stale entry is left behind.
                if (entries.Count >= Limit)
                {
                    Entry old = recent.First.Value;
                    recent.RemoveFirst();
                    requests.Remove(old.key);
                    Release(old);
                    entries.Remove(old.key);
                }
                entry = new Entry { key = definition, info = info, fallback = fallback };
                // Keeping the node lets a later hit move it to the end of the list without
                // searching.
                entry.age = recent.AddLast(entry);
                entries.Add(definition, entry);
            }
            else
            {
                // Moving the node to the end marks the entry as most recently used.
                recent.Remove(entry.age);
                recent.AddLast(entry.age);
            }
            // Once an entry has been attempted it is never requested again, so failed renders are
            // not retried.
            if (!entry.attempted) requests.Touch(definition, Time.frameCount);
            return entry.image;
        }

        /// <summary>
        /// Stops after the first real attempt, which limits rendering to one thumbnail per call;
        /// evicted or already attempted definitions are skipped and the loop continues.
        /// </summary>
        public void Tick()
        {
            string definition;
            while (requests.Take(Time.frameCount, out definition))
            {
                Entry entry;
                if (!entries.TryGetValue(definition, out entry)) continue;
                if (entry.attempted) continue;
                entry.attempted = true;
                // Any exception is logged and leaves image null, while attempted stays true.
                try { entry.image = Render(entry.info, entry.fallback); }
                catch (Exception exception) { Debug.LogWarning("[CraftHelper] History thumbnail " + definition + ": " + exception.Message); }
                // The source part references are not needed after one attempt, so they are
                // cleared.
                entry.info = null;
                entry.fallback = null;
                return;
            }
        }

        public void CancelPending()
        {
            requests.Clear();
        }

        private void EnsureCamera()
        {
            if (camera != null) return;
            cameraObject = new GameObject("CraftHelper.HistoryPreview");
            cameraObject.hideFlags = HideFlags.HideAndDontSave;
            camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only when Render calls camera.Render explicitly.
            camera.enabled = false;
            camera.orthographic = true;
            camera.aspect = 1;
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.105f, .116f, .137f, 1);
            GameObject lightObject = new GameObject("Preview light");
            lightObject.transform.SetParent(cameraObject.transform, false);
            lightObject.transform.localRotation = Quaternion.Euler(30, -25, 0);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.25f;
            light.color = new Color(.95f, .97f, 1);
            light.cullingMask = 1 << Layer;
            light.shadows = LightShadows.None;
        }

        private RenderTexture Render(AvailablePart info, Part fallback)
        {
            // Prefers the catalog icon prefab; the live part is used only when the prefab is
            // missing.
            Transform root = null;
            Renderer[] renderers = null;
            bool catalog = false;
            if (info != null && info.iconPrefab != null)
            {
                root = info.iconPrefab.transform;
                renderers = info.iconPrefab.GetComponentsInChildren<Renderer>(true);
                catalog = true;
            }
            else if (fallback != null)
            {
                root = fallback.transform;
                renderers = fallback.FindModelComponents<Renderer>().ToArray();
            }
            if (root == null || renderers == null) return null;

            List<Surface> surfaces = new List<Surface>();
            List<Mesh> temporaryMeshes = new List<Mesh>();
            List<Material> passMaterials = new List<Material>();
            RenderTexture image = null;
            bool complete = false;
            bool oldWireframe = GL.wireframe;
            RenderTexture oldTarget = RenderTexture.active;
            try
            {
                Bounds union = new Bounds();
                bool hasBounds = false;
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                    // For a live part, inactive renderers and renderers belonging to another Part,
                    // such as attached children, are excluded.
                    if (!catalog && (!renderer.gameObject.activeInHierarchy || renderer.GetComponentInParent<Part>() != fallback)) continue;
                    Mesh mesh = null;
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (skinned != null)
                    {
                        // Skinned meshes are baked into a temporary mesh that the finally block
                        // destroys.
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh);
                        temporaryMeshes.Add(mesh);
                    }
                    else if (renderer is MeshRenderer && filter != null) mesh = filter.sharedMesh;
                    if (mesh == null || mesh.subMeshCount == 0) continue;
                    Material[] materials = renderer.sharedMaterials;
                    if (!materials.Any(m => Visible(m))) continue;
                    // Maps the mesh into the root's local space, so framing does not depend on
                    // where the part sits in the world.
                    Matrix4x4 local = root.worldToLocalMatrix * renderer.localToWorldMatrix;
                    Bounds bounds = mesh.bounds;
                    // Bits 0, 1 and 2 of the corner index choose the x, y and z sign; corner 5
                    // (binary 101) is (+x, -y, +z).
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 p = bounds.center + Vector3.Scale(bounds.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        Vector3 model = local.MultiplyPoint3x4(p);
                        // The first corner seeds the union, so a default bounds at the origin is
                        // never included.
                        if (!hasBounds) { union = new Bounds(model, Vector3.zero); hasBounds = true; }
                        else union.Encapsulate(model);
                    }
                    surfaces.Add(new Surface { mesh = mesh, matrix = local, materials = materials });
                }
                // Returning here still runs the finally block, and the method yields null with no
                // texture created.
                if (!hasBounds) return null;
                EnsureCamera();
                image = new RenderTexture(128, 128, 16, RenderTextureFormat.ARGB32);
                image.name = "CraftHelper part preview";
                image.hideFlags = HideFlags.HideAndDontSave;
                image.Create();
                // Radius has a floor of 0.05; for radius 2 the distance is 7, the far clip is 13
                // and the orthographic size is 2.16.
                float radius = Mathf.Max(.05f, union.extents.magnitude);
                float distance = radius * 3 + 1;
                camera.targetTexture = image;
                camera.orthographicSize = radius * 1.08f;
                camera.nearClipPlane = .01f;
                camera.farClipPlane = distance + radius * 3;
                // The camera is placed along a fixed diagonal above and in front of the centre,
                // then turned to face it.
                camera.transform.position = union.center + new Vector3(1, .65f, -1).normalized * distance;
                camera.transform.LookAt(union.center, Vector3.up);
                // Each source material gets a single replacement, shared by every submesh and
                // surface that uses it.
                Dictionary<Material, Material> replacements = new Dictionary<Material, Material>();
                foreach (Surface surface in surfaces)
                {
                    for (int sub = 0; sub < surface.mesh.subMeshCount; sub++)
                    {
                        // Submesh indices past the end reuse the last material; with 3 submeshes
                        // and 2 materials, submesh 2 uses materials[1].
                        Material material = surface.materials.Length == 0 ? null : surface.materials[Math.Min(sub, surface.materials.Length - 1)];
                        if (!Visible(material)) continue;
                        Material preview;
                        if (!replacements.TryGetValue(material, out preview))
                        {
                            Shader standard = Shader.Find("Standard");
                            // Without the Standard shader the original material is drawn unchanged
                            // and is not added to passMaterials, so it is not destroyed.
                            if (standard == null) preview = material;
                            else
                            {
                                preview = new Material(standard);
                                passMaterials.Add(preview);
                                preview.color = material.HasProperty("_Color") ? material.color : Color.white;
                                if (material.HasProperty("_MainTex"))
                                {
                                    preview.mainTexture = material.mainTexture;
                                    preview.mainTextureScale = material.mainTextureScale;
                                    preview.mainTextureOffset = material.mainTextureOffset;
                                }
                                preview.SetFloat("_Glossiness", .18f);
                            }
                            replacements.Add(material, preview);
                        }
                        // Queues the draw for this camera only; nothing appears until
                        // camera.Render runs.
                        Graphics.DrawMesh(surface.mesh, surface.matrix, preview, Layer, camera, sub);
                    }
                }
                GL.wireframe = false;
                camera.Render();
                complete = true;
                return image;
            }
            finally
            {
                // Restores the global wireframe flag and active target even when an exception
                // escapes.
                GL.wireframe = oldWireframe;
                RenderTexture.active = oldTarget;
                if (camera != null) camera.targetTexture = null;
                foreach (Mesh mesh in temporaryMeshes) UnityEngine.Object.Destroy(mesh);
                foreach (Material material in passMaterials) UnityEngine.Object.Destroy(material);
                // A partially built texture is destroyed, but one that was returned successfully
                // is owned by the entry.
                if (!complete && image != null) { image.Release(); UnityEngine.Object.Destroy(image); }
            }
        }

        /// <summary>
        /// Rejects null materials, shaders whose name contains Particles or Waterfall, and
        /// materials whose _Color alpha is 0.01 or lower.
        /// </summary>
        private static bool Visible(Material material)
        {
            if (material == null) return false;
            // A missing shader is treated as an empty name, so only the alpha test can reject it.
            string name = material.shader == null ? "" : material.shader.name;
            return name.IndexOf("Particles", StringComparison.OrdinalIgnoreCase) < 0 &&
                   name.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) < 0 &&
                   (!material.HasProperty("_Color") || material.color.a > .01f);
        }

        private static void Release(Entry entry)
        {
            if (entry.image != null) { entry.image.Release(); UnityEngine.Object.Destroy(entry.image); }
        }

        public void Dispose()
        {
            // Only the textures are released here; the lists and the request queue are then
            // cleared.
            foreach (Entry entry in entries.Values) Release(entry);
            entries.Clear();
            requests.Clear();
            recent.Clear();
            if (cameraObject != null) { cameraObject.SetActive(false); UnityEngine.Object.Destroy(cameraObject); }
            cameraObject = null; camera = null;
        }

        /// <summary>
        /// One cache slot: info and fallback are kept only until the single render attempt, and age
        /// is its node in the recency list.
        /// </summary>
        private sealed class Entry
        {
            public string key;
            public AvailablePart info;
            public Part fallback;
            public RenderTexture image;
            public bool attempted;
            public LinkedListNode<Entry> age;
        }

        /// <summary>
        /// A mesh queued for drawing, with its root-relative matrix and the renderer's material
        /// array.
        /// </summary>
        private sealed class Surface
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material[] materials;
        }
    }
}
