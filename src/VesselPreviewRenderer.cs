/*
 * Renders orthographic previews of a set of parts from three directions into offscreen textures.
 * Build copies each visible part mesh into a temporary object tree on layer 30, shifted by origin
 * and given cloned materials. It lights the copies with three directional lights of its own while
 * scene lights are masked off that layer, and renders once per direction. It then destroys
 * everything except the returned textures, which the caller must free with Release. The count of
 * three matches what VesselPreviewPng.Export requires.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace CraftSettings {
    /// <summary>
    /// Size is the combined world bounds size of all copied meshes, or zero when no renderer
    /// qualified.
    /// </summary>
    public sealed class VesselPreviewSet {
        public readonly RenderTexture[] Textures;
        public readonly Vector3 Size;
        public VesselPreviewSet(RenderTexture[] textures, Vector3 size) { Textures = textures; Size = size; }
    }
    public static class VesselPreviewRenderer {
        const int PreviewLayer = 30;
        /// <summary>
        /// 1 &lt;&lt; 30 is the mask bit for the preview layer; the camera and the preview lights
        /// use only this bit, so the copies are drawn and lit apart from the scene.
        /// </summary>
        const int PreviewMask = 1 << PreviewLayer;
        const int Width = 910, Height = 310;

        public static VesselPreviewSet Build(IEnumerable<Part> parts, Vector3 origin) {
            var root = new GameObject("CraftHelper.VesselPreview");
            var materials = new Dictionary<Material, Material>();
            var meshes = new List<Mesh>();
            var textures = new RenderTexture[3];
            Camera camera = null; Material invisible = null;
            // GL.wireframe and the active render target are saved here and restored in the finally
            // block, whether rendering succeeds or throws.
            bool ready = false; bool wireframe = GL.wireframe;
            var restoredActive = RenderTexture.active;
            var hiddenLights = new List<Light>(); var oldLightMasks = new List<int>();
            try {
                // Every scene light whose culling mask includes the preview layer has that bit
                // cleared. Its original mask is stored at the same index in oldLightMasks, and the
                // finally block restores it by that index.
                foreach (Light scene in UnityEngine.Object.FindObjectsOfType<Light>()) {
                    if (scene != null && (scene.cullingMask & PreviewMask) != 0) {
                        hiddenLights.Add(scene);
                        oldLightMasks.Add(scene.cullingMask);
                        scene.cullingMask &= ~PreviewMask;
                    }
                }
                Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
                bool any = false;
                foreach (Part part in parts) {
                    if (part == null || PartOriginRules.IsCraftHelperPart(part)) continue;
                    foreach (var renderer in part.FindModelComponents<Renderer>()) {
                        // A renderer whose nearest parent Part is a different part belongs to that
                        // other part and is skipped. Disabled, inactive and shadow-only renderers
                        // are also left out.
                        if (renderer == null || renderer.GetComponentInParent<Part>() != part ||
                            !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                            renderer.shadowCastingMode == Rendering.ShadowCastingMode.ShadowsOnly) continue;
                        var skinned = renderer as SkinnedMeshRenderer;
                        var filter = renderer.GetComponent<MeshFilter>();
                        // Skinned renderers supply their shared mesh; plain MeshRenderers supply
                        // their MeshFilter's mesh. Any other renderer type yields null and is
                        // skipped.
                        Mesh sourceMesh = skinned != null ? skinned.sharedMesh :
                            (renderer is MeshRenderer && filter != null ? filter.sharedMesh : null);
                        if (sourceMesh == null) continue;
                        Material[] sourceMaterials = renderer.sharedMaterials;
                        bool visibleMesh = false;
                        // A renderer is copied only if at least one of its materials passes
                        // VisibleMaterial.
                        foreach (var material in sourceMaterials) if (VisibleMaterial(material)) { visibleMesh = true; break; }
                        if (!visibleMesh) continue;
                        // A skinned mesh is baked into a new Mesh in its current pose. The new
                        // mesh is tracked in meshes so the finally block destroys it. Shared
                        // meshes from plain renderers are reused as they are and are not
                        // destroyed.
                        if (skinned != null) {
                            sourceMesh = new Mesh(); meshes.Add(sourceMesh);
                            skinned.BakeMesh(sourceMesh);
                        }
                        var child = new GameObject("PreviewMesh");
                        child.layer = PreviewLayer;
                        child.transform.SetParent(root.transform, false);
                        // The root sits at the world origin with identity rotation, so the copy's
                        // world placement is its source's placement shifted by origin. lossyScale
                        // becomes the local scale.
                        child.transform.position = renderer.transform.position - origin;
                        child.transform.rotation = renderer.transform.rotation;
                        child.transform.localScale = renderer.transform.lossyScale;
                        child.AddComponent<MeshFilter>().sharedMesh = sourceMesh;
                        var target = child.AddComponent<MeshRenderer>();
                        var targetMaterials = new Material[sourceMaterials.Length];
                        for (int i=0;i<sourceMaterials.Length;i++) {
                            Material source=sourceMaterials[i];
                            // Hidden slots get one shared transparent material instead of being
                            // dropped, so submesh indexes still line up with material slots.
                            if (!VisibleMaterial(source)) {
                                if (invisible == null) invisible = InvisibleMaterial();
                                targetMaterials[i] = invisible;
                                continue;
                            }
                            Material clone;
                            // Each source material is cloned once and the clone is shared by every
                            // renderer using it. _RimColor is cleared only on the clone, so the
                            // scene's material is left unchanged.
                            if (!materials.TryGetValue(source, out clone)) {
                                clone = new Material(source);
                                materials.Add(source, clone);
                                if (clone.HasProperty("_RimColor")) clone.SetColor("_RimColor", Color.clear);
                            }
                            targetMaterials[i] = clone;
                        }
                        target.sharedMaterials = targetMaterials;
                        target.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                        target.receiveShadows = false;
                        target.lightProbeUsage = Rendering.LightProbeUsage.Off;
                        target.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;
                        // Bounds start from the first copied renderer rather than the zero-size
                        // bounds above, so the world origin is not pulled into the box.
                        if (!any) { bounds=target.bounds; any=true; }
                        else bounds.Encapsulate(target.bounds);
                    }
                }
                var cameraObject = new GameObject("PreviewCamera");
                cameraObject.transform.SetParent(root.transform, false);
                camera = cameraObject.AddComponent<Camera>();
                // The camera stays disabled, so it draws only on the explicit Render call below.
                camera.enabled = false;
                camera.orthographic = true;
                camera.cullingMask = PreviewMask;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
                camera.nearClipPlane = 0.01f;
                camera.allowHDR = false;
                camera.allowMSAA = true;
                camera.renderingPath = RenderingPath.Forward;
                camera.useOcclusionCulling = false;
                Vector3 size = any ? bounds.size : Vector3.zero;
                // For example, a size of (3, 4, 12) has magnitude 13, giving distance 26 and a far
                // plane of 104. Small craft still get a distance of at least 5.
                float distance = Mathf.Max(5f, size.magnitude * 2f);
                camera.farClipPlane = distance * 4f;
                var key = PreviewLight(root, "PreviewKey", 1.05f);
                var fill = PreviewLight(root, "PreviewFill", 0.55f);
                var rim = PreviewLight(root, "PreviewRim", 0.35f);
                // The three directions match Directions in VesselPreviewPng: index 0 is Front, 1
                // is Side and 2 is Top.
                Vector3[] directions = { Vector3.forward, Vector3.left, Vector3.up };
                for (int i=0;i<textures.Length;i++) {
                    textures[i]=new RenderTexture(Width,Height,24);
                    textures[i].antiAliasing=4;
                    if(!textures[i].Create()) throw new InvalidOperationException("Preview render target could not be created.");
                    camera.targetTexture=textures[i];
                    camera.aspect=(float)Width/Height;
                    // The front view spans x by y and the side view spans z by y. The top view
                    // spans z by x, which is why its LookAt uses Vector3.right as up: Vector3.up
                    // would be parallel to the view direction.
                    float wide = i==0 ? size.x : size.z;
                    float high = i==2 ? size.x : size.y;
                    // orthographicSize is half the visible height, so 0.55 instead of 0.5 leaves a
                    // 10% margin. The width is turned into a height through the aspect. Example: a
                    // front view 12 wide and 4 high gives 12 / 2.935 ≈ 4.09, which is larger than
                    // 4, so the size is about 2.25.
                    camera.orthographicSize=Mathf.Max(0.1f,Mathf.Max(high,wide/camera.aspect)*0.55f);
                    camera.transform.position=bounds.center+directions[i]*distance;
                    camera.transform.LookAt(bounds.center, i==2 ? Vector3.right : Vector3.up);
                    // The lights turn with the camera, so each of the three views is lit from the
                    // same angles relative to the view.
                    key.transform.rotation=camera.transform.rotation*Quaternion.Euler(25,-35,0);
                    fill.transform.rotation=camera.transform.rotation*Quaternion.Euler(-15,50,0);
                    rim.transform.rotation=camera.transform.rotation*Quaternion.Euler(10,155,0);
                    // Wireframe is forced off for the render so a scene left in wireframe mode
                    // does not affect the preview images.
                    GL.wireframe=false;
                    camera.Render();
                }
                // Setting ready before returning tells the finally block to keep the textures for
                // the caller.
                ready = true;
                return new VesselPreviewSet(textures, size);
            } finally {
                GL.wireframe=wireframe;
                RenderTexture.active=restoredActive;
                if (camera != null) camera.targetTexture = null;
                for (int i=0;i<hiddenLights.Count;i++) if(hiddenLights[i]!=null) hiddenLights[i].cullingMask=oldLightMasks[i];
                // Destroy takes effect later in the frame, so the root is deactivated first to
                // stop the copies showing in the meantime.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
                foreach (var material in materials.Values) UnityEngine.Object.Destroy(material);
                if (invisible != null) UnityEngine.Object.Destroy(invisible);
                foreach (var mesh in meshes) UnityEngine.Object.Destroy(mesh);
                // On failure, any textures already created are released, so nothing leaks when
                // Build throws.
                if (!ready) Release(textures);
            }
        }

        /// <summary>
        /// A material counts as visible unless it is null, has no shader, uses a shader whose name
        /// contains Particles, Waterfall or LightVolume, or has a _Color whose alpha is at most
        /// 0.01.
        /// </summary>
        static bool VisibleMaterial(Material material) {
            if (material == null || material.shader == null) return false;
            string shader = material.shader.name;
            if (shader.IndexOf("Particles",StringComparison.OrdinalIgnoreCase)>=0 ||
                shader.IndexOf("Waterfall",StringComparison.OrdinalIgnoreCase)>=0 ||
                shader.IndexOf("LightVolume",StringComparison.OrdinalIgnoreCase)>=0) return false;
            return !material.HasProperty("_Color") || material.color.a>0.01f;
        }

        static Material InvisibleMaterial() {
            // The material has a clear color, alpha blending, no depth write and no culling, so a
            // slot using it draws nothing and hides nothing behind it. A missing shader throws,
            // which aborts Build and runs its cleanup.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) throw new InvalidOperationException("Preview transparency shader was not found.");
            var material=new Material(shader);
            material.color=Color.clear;
            material.SetInt("_SrcBlend",(int)Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend",(int)Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite",0);
            material.SetInt("_Cull",0);
            return material;
        }

        static Light PreviewLight(GameObject root, string name, float intensity) {
            var obj=new GameObject(name); obj.transform.SetParent(root.transform,false); obj.layer=PreviewLayer;
            var light=obj.AddComponent<Light>(); light.type=LightType.Directional; light.color=Color.white;
            light.intensity=intensity; light.cullingMask=PreviewMask; light.shadows=LightShadows.None;
            // ForcePixel lighting and the preview-only culling mask let these lights shade the
            // copies without lighting the scene.
            light.renderMode=LightRenderMode.ForcePixel; return light;
        }

        public static void Release(RenderTexture[] textures) {
            if (textures == null) return;
            // A null array or null entries are skipped; each texture's GPU memory is released
            // before the object is destroyed.
            foreach (var texture in textures) if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); }
        }
    }
}
