// Stand-in for the game's assembly (Assembly-CSharp): Highlighting.Highlighter, the part outline highlighter (records its state; draws nothing).
using System.Collections.Generic;
using UnityEngine;

namespace Highlighting {
    public class Highlighter : MonoBehaviour {
        private List<RendererCache> highlightableRenderers;
        private bool renderersDirty = true;
        private int onceFrame = -1;
        private Color onceColor = new Color(1f, 0.92f, 0.016f, 1f);

        // On for the frame in which On was called (the game's hover highlight is renewed every frame).
        public bool highlighted {
            get { return onceFrame >= 0 && onceFrame == Time.frameCount; }
        }

        public void On() {
            On(onceColor);
        }

        public void On(Color color) {
            onceColor = color;
            onceFrame = Time.frameCount;
            if (!renderersDirty && highlightableRenderers != null) return;
            GrabRenderers(transform);
            renderersDirty = false;
        }

        public void ReinitMaterials() {
            renderersDirty = true;
        }

        // Caches each renderer under t with its material (one Renderer.material read, as the game does).
        private void GrabRenderers(Transform t) {
            highlightableRenderers = new List<RendererCache>();
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                Material material = renderer.material;
                highlightableRenderers.Add(new RendererCache(renderer, material, 0f, 1f));
            }
        }

        private class RendererCache {
            public Renderer rendererCached;
            public Material[] sourceMaterials;
            public Material sharedOpaqueMaterial;
            public float zTest;
            public float stencilRef;

            // Keeps the renderer's materials (one Renderer.sharedMaterials read).
            public RendererCache(Renderer r, Material sharedOpaqueMaterial, float zTest, float stencilRef) {
                rendererCached = r;
                Material[] materials = r.sharedMaterials;
                sourceMaterials = materials == null ? new Material[0] : (Material[])materials.Clone();
                this.sharedOpaqueMaterial = sharedOpaqueMaterial;
                this.zTest = zTest;
                this.stencilRef = stencilRef;
            }
        }
    }
}
