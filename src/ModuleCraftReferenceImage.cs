/*
 * Replaces a part's own visual with a reference picture or 3D model, built in the editor and, for
 * models only, in flight. A picture becomes a textured unit quad. A model becomes a mesh with one
 * material per surface, and per-surface colour, texture and alpha flags are kept in parallel
 * arrays. The persistent fields width, opacity, textureEnabled, fileName and sliceOperations are
 * applied through ApplySize and ApplyOpacity, which run after every build. Slicing keeps the
 * unsliced mesh in sliceSource, replays the serialized operation list onto it and swaps the
 * displayed mesh. Commits and undo/redo re-check editor state after every backup step and roll
 * back on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace CraftSettings {
public sealed class ModuleCraftReferenceImage : PartModule {
  /// <summary>
  /// Path of the reference as selected; ObjReference.Supported on it decides IsModel, and SetModel
  /// in the editor stores it with backslashes turned into forward slashes.
  /// </summary>
  [KSPField(isPersistant = true)] public string fileName = "";
  [KSPField(isPersistant = true)] public float width = 2f;
  [KSPField(isPersistant = true)] public float opacity = 1f;
  [KSPField(isPersistant = true)] public bool textureEnabled = true;
  /// <summary>
  /// One block is reused for every submesh and for the picture, and it is cleared before each fill
  /// so no property carries over from a previous surface.
  /// </summary>
  readonly MaterialPropertyBlock appearance = new MaterialPropertyBlock();

  /// <summary>
  /// modelMaterials, modelColors, modelTextures, modelAlpha, modelGradedAlpha, modelAlphaModes and
  /// modelCutoffs are parallel arrays indexed by surface. SetModel creates them together and
  /// ClearModelMaterials nulls them together.
  /// </summary>
  Material[] modelMaterials;
  Color[] modelColors;
  Texture2D[] modelTextures;
  bool[] modelAlpha, modelGradedAlpha;
  string[] modelAlphaModes;
  float[] modelCutoffs;
  Texture2D texture;
  /// <summary>
  /// Serialized slice operation list, persisted with the part; comparing it with sliceApplied tells
  /// whether the displayed mesh is current.
  /// </summary>
  [KSPField(isPersistant = true)] public string sliceOperations = "";
  /// <summary>
  /// mesh is what the filter and collider show, and sliceSource is the unsliced geometry. With no
  /// operations both are the same object, so every Destroy below first checks against sliceSource.
  /// </summary>
  Mesh mesh, sliceSource;
  /// <summary>
  /// Operation string last replayed onto mesh; "" right after a model is built, null after the
  /// source is released.
  /// </summary>
  string sliceApplied;
  Material material;
  Color modelHoverColor;
  bool visualLayerKnown, renderStateLogged, loadedReference;
  int visualLayer;
  GameObject board;
  /// <summary>
  /// Width the board was last scaled to; 0 means no earlier scale, so ApplySize uses a ratio of 1.
  /// </summary>
  float appliedWidth;
  ReferenceSliceHistory localSliceHistory;

  public bool IsModel { get { return ObjReference.Supported(fileName); } }
  public float Height {
    get {
      // For a model, the board is scaled uniformly by width, so the height is width times the
      // mesh's bounds height. For a picture, aspect ratio decides it: width 2 with a 1024×512
      // texture gives 1.
      if (IsModel && mesh != null) return width * mesh.bounds.size.y;
      if (texture != null) return width * texture.height / texture.width;
      return width;
    }
  }
  public float Depth { get { return IsModel && mesh != null ? width * mesh.bounds.size.z : 0f; } }

  public override void OnStart(StartState state) {
    base.OnStart(state);
    // When HideOutsideEditor returns true, the editor setup below is skipped; only flight scenes
    // get a visual, and LoadFlightModel builds it only for models.
    if (HelperVisualSafety.HideOutsideEditor(part)) {
      if (HighLogic.LoadedSceneIsFlight && part != null) LoadFlightModel();
      return;
    }
    if (board == null && !string.IsNullOrEmpty(fileName)) {
      try {
        // Set before SetImage so it stays true even if loading throws; it is read only by the log
        // line in SyncVisualLayer.
        loadedReference = true;
        SetImage(fileName);
      } catch (Exception e) {
        Debug.LogException(e);
      }
    } else if (board != null) {
      // The board already exists, so appliedWidth is synced first; the ratio in ApplySize is then
      // 1 and ruler markers are not moved.
      appliedWidth = width;
      ApplySize();
      ApplyOpacity();
    }
  }

  void LoadFlightModel() {
    // Decides the recovery path: a failed fresh build is torn down, while a failed refresh of an
    // existing board only re-runs HideOutsideEditor.
    bool hadNoVisual = board == null;
    try {
      if (!IsModel) return;
      if (hadNoVisual) SetModel(fileName);
      else {
        RefreshSliceGeometry();
        ApplySize();
        ApplyOpacity();
      }
    } catch (Exception e) {
      if (hadNoVisual) ClearVisual();
      else HelperVisualSafety.HideOutsideEditor(part);
      Debug.LogWarning("[CraftHelper] Flight model could not be displayed: "
        + fileName + " - " + e.Message);
    }
  }

  public void SetImage(string name) {
    if (ObjReference.Supported(name)) { SetModel(name); return; }
    string path = ImageFiles.Resolve(name);
    // The file is fully decoded before ClearVisual, so an unreadable picture leaves the current
    // visual in place and destroys only the failed texture.
    byte[] data = File.ReadAllBytes(path);
    Texture2D loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    if (!loaded.LoadImage(data)) { UnityEngine.Object.Destroy(loaded); throw new IOException("이미지를 읽을 수 없습니다."); }
    ClearVisual();
    texture = loaded;
    fileName = name;
    texture.wrapMode = TextureWrapMode.Clamp;
    BuildBoard();
    ApplySize();
    ApplyOpacity();
  }

  void SetModel(string name) {
    // Gates the editor-only steps: clearing the old visual, hiding the part's own renderers, the
    // collider, the highlighter and ReferenceAppearanceLate. In flight, LoadFlightModel only calls
    // this when no board exists.
    bool editorDisplay = HighLogic.LoadedSceneIsEditor;
    string source = ObjReference.Resolve(name);
    // The GLB or OBJ reader is chosen by name; both return the same Data shape used below.
    ObjMaterials.Data geometry = GlbReference.Supported(name)
      ? GlbReference.Read(source, ObjReference.Folder)
      : ObjMaterials.Read(source, ObjReference.Folder);
    Shader lit = Shader.Find("Standard");
    if (lit == null) throw new InvalidOperationException("모델 명암 셰이더를 찾지 못했습니다.");
    // Geometry, shader and mesh are all obtained before any state changes, so a read failure
    // leaves the old visual untouched.
    Mesh replacement = ObjMaterials.MakeMesh(geometry);
    string normalizedName = null;
    if (editorDisplay) {
      normalizedName = name.Replace('\\', '/');
      // Loading a different file drops the saved slice operations, which belong to other geometry.
      // The comparison ignores case and slash direction, so "A\b.obj" matches "a/b.obj". Reloading
      // the same file keeps them for InitializeSliceMesh to replay.
      if (!string.Equals((fileName ?? "").Replace('\\', '/'), normalizedName, StringComparison.OrdinalIgnoreCase))
        sliceOperations = "";
      ClearVisual();
      HideOriginalVisual();
      fileName = normalizedName;
    }
    mesh = replacement;
    board = new GameObject("CraftSettings.ReferenceModel");
    board.layer = part.gameObject.layer;
    board.transform.SetParent(part.transform, false);
    board.AddComponent<MeshFilter>().sharedMesh = mesh;
    // Sized by surface count, and assigned to the renderer's sharedMaterials in the same order.
    modelMaterials = new Material[geometry.surfaces.Count];
    modelColors = new Color[modelMaterials.Length];
    modelTextures = new Texture2D[modelMaterials.Length];
    modelAlpha = new bool[modelMaterials.Length];
    modelGradedAlpha = new bool[modelMaterials.Length];
    modelAlphaModes = new string[modelMaterials.Length];
    modelCutoffs = new float[modelMaterials.Length];
    for (int i = 0; i < modelMaterials.Length; i++) {
      ObjMaterials.Surface surface = geometry.surfaces[i];
      modelColors[i] = surface.color;
      modelMaterials[i] = new Material(lit);
      modelMaterials[i].SetFloat("_Glossiness", .15f);
      modelAlphaModes[i] = surface.alphaMode;
      modelCutoffs[i] = surface.cutoff;
      // A surface is textured when it names a file or carries embedded bytes; embedded textureData
      // is read in preference to the file.
      if (surface.texture != "" || surface.textureData != null) {
        Texture2D replacementTexture = null;
        try {
          replacementTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
          if (!replacementTexture.LoadImage(surface.textureData ?? File.ReadAllBytes(surface.texture)))
            throw new IOException("지원하지 않는 텍스처 이미지");
          Color32[] pixels = replacementTexture.GetPixels32();
          // PrepareTexture edits the pixel array. Only OPAQUE and MASK write it back to the
          // texture, but the alpha flags below come from the prepared pixels in every mode.
          ReferenceOpacityMath.PrepareTexture(pixels, surface.alphaMode, surface.color.a, surface.cutoff);
          if (surface.alphaMode == "OPAQUE" || surface.alphaMode == "MASK") {
            replacementTexture.SetPixels32(pixels);
            replacementTexture.Apply(false, false);
          }
          modelTextures[i] = replacementTexture;
          // modelAlpha is set by any pixel below 255, and modelGradedAlpha only by a partial
          // alpha. A pure 0/255 mask sets the first but not the second, and ApplyOpacity uses both
          // flags to pick fade or cutout.
          modelAlpha[i] = pixels.Any(c => c.a < 255);
          modelGradedAlpha[i] = pixels.Any(c => c.a > 0 && c.a < 255);
        } catch (Exception e) {
          if (replacementTexture != null) UnityEngine.Object.Destroy(replacementTexture);
          geometry.warnings.Add("텍스처 읽기 실패: " + surface.texture + " · " + e.Message);
        }
      }
      Color materialColor = modelColors[i];
      // The authored alpha is adjusted for alpha mode, texture presence and cutoff, then stored
      // back; ApplyOpacity later multiplies it by the display opacity.
      materialColor.a = ReferenceOpacityMath.MaterialAlpha(surface.alphaMode, materialColor.a,
        modelTextures[i] != null, surface.cutoff);
      modelColors[i] = materialColor;
    }
    material = null;
    var renderer = board.AddComponent<MeshRenderer>();
    renderer.sharedMaterials = modelMaterials;
    if (geometry.warnings.Count > 0) {
      // Duplicate warnings are removed and at most four are shown.
      string warning = string.Join("\n", geometry.warnings.Distinct().Take(4).ToArray());
      if (editorDisplay) Ui.Message(warning, 8f, ScreenMessageStyle.UPPER_LEFT);
      else Debug.LogWarning("[CraftHelper] Flight model " + fileName + ": " + warning);
    }
    renderer.shadowCastingMode = Rendering.ShadowCastingMode.On;
    renderer.receiveShadows = true;
    if (editorDisplay) {
      // The editor gets a mesh collider on the model, registered as the part's collider so picking
      // hits the displayed geometry.
      MeshCollider collider = board.AddComponent<MeshCollider>();
      collider.sharedMesh = mesh;
      part.collider = collider;
    }
    // Makes the fresh mesh the unsliced source and resets sliceApplied to "", so
    // RefreshSliceGeometry replays any kept sliceOperations right away.
    InitializeSliceMesh();
    if (editorDisplay) part.RefreshHighlighter();
    ApplySize();
    ApplyOpacity();
    if (editorDisplay) board.AddComponent<ReferenceAppearanceLate>().Target = this;
  }

  void BuildBoard() {
    if (board != null) { material.mainTexture = texture; return; }
    HideOriginalVisual();
    board = new GameObject("CraftSettings.ReferenceImage");
    board.layer = part.gameObject.layer;
    board.transform.SetParent(part.transform, false);
    // A 1×1 quad centred on the origin in the XY plane; localScale (width, Height, 1) then gives
    // the on-screen size directly.
    mesh = new Mesh {
      name = "CraftSettings.ImagePlane",
      vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) },
      uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) },
      triangles = new[] { 0,2,1, 0,3,2 }
    };
    mesh.RecalculateNormals();
    mesh.RecalculateBounds();
    board.AddComponent<MeshFilter>().sharedMesh = mesh;
    Shader shader = Shader.Find("Sprites/Default");
    if (shader == null) throw new InvalidOperationException("이미지 표시 셰이더를 찾지 못했습니다.");
    material = new Material(shader);
    material.mainTexture = texture;
    board.AddComponent<MeshRenderer>().sharedMaterial = material;
    BoxCollider collider = board.AddComponent<BoxCollider>();
    // A thin box matching the unit quad, scaled along with the board.
    collider.size = new Vector3(1, 1, .012f);
    part.collider = collider;
    part.RefreshHighlighter();
    board.AddComponent<ReferenceAppearanceLate>().Target = this;
  }

  public void ApplySize() {
    // NaN or infinite widths fall back to 2; anything else is clamped to 0.01–10000. Outside the
    // editor only models are scaled, and width is not written back.
    float clampedWidth = float.IsNaN(width) || float.IsInfinity(width) ? 2f : Mathf.Clamp(width, .01f, 10000f);
    if (!HighLogic.LoadedSceneIsEditor) {
      if (board != null && IsModel) board.transform.localScale = Vector3.one * clampedWidth;
      return;
    }
    width = clampedWidth;
    if (board == null) return;
    // Example: appliedWidth 2 and width 3 give ratio 1.5. A ruler marker at local (1, 0.4, 0.2)
    // moves to (1.5, 0.6, 0.2) for a picture. For a model, z becomes 0.3 as well, since models
    // scale on all axes.
    float ratio = appliedWidth > 0f ? width / appliedWidth : 1f;
    foreach (Part child in part.children) {
      if (child.FindModuleImplementing<ModuleCraftRulerMarker>() == null) continue;
      Vector3 local = part.transform.InverseTransformPoint(child.transform.position);
      local.x *= ratio;
      local.y *= ratio;
      if (IsModel) local.z *= ratio;
      child.transform.position = part.transform.TransformPoint(local);
      // attPos0 follows the moved marker so its stored attach position matches where it now sits.
      child.attPos0 = local;
    }
    board.transform.localScale = IsModel ? Vector3.one * width : new Vector3(width, Height, 1f);
    appliedWidth = width;
  }

  public void RefreshHover() {
    SyncVisualLayer();
    bool hovered = HighLogic.LoadedSceneIsEditor && IsModel && !EditorUiVisibility.Hidden
      && part != null && Mouse.HoveredPart == part && !EditorUiInput.PointerOverUi;
    // Hover needs the editor, a model, visible editor UI, this part under the mouse and the
    // pointer off the UI. The rim colour only shows once ApplyOpacity copies it into the property
    // block.
    modelHoverColor = hovered ? new Color(.35f, 1f, .08f, .8f) : Color.clear;
    if (hovered && part.highlighter != null) part.highlighter.On(modelHoverColor);
  }

  void SyncVisualLayer() {
    if (!HighLogic.LoadedSceneIsEditor || !IsModel || board == null || part == null) return;
    int layer = part.gameObject.layer;
    EditorLogic editor = EditorLogic.fetch;
    // Holds while the part is on layer 1 or the first state line is unlogged, nothing is selected,
    // and the part belongs to the editor ship.
    bool displaySample = (layer == 1 || !renderStateLogged)
      && editor != null && EditorLogic.SelectedPart == null
      && editor.ship != null && editor.ship.parts.Contains(part);
    // Under those conditions, layer 1 on the part is shown on layer 0 for the board.
    if (displaySample && layer == 1) layer = 0;
    // The board is relayered and the highlighter refreshed only when the layer is unknown or has
    // changed; ClearVisual resets visualLayerKnown.
    if (!visualLayerKnown || visualLayer != layer || board.layer != layer) {
      board.layer = layer;
      visualLayer = layer;
      visualLayerKnown = true;
      part.RefreshHighlighter();
    }
    // Logged once per built visual, since ClearVisual clears renderStateLogged.
    if (displaySample && !renderStateLogged) {
      renderStateLogged = true;
      Debug.Log("[CraftHelper] Reference display: " + fileName + "; loaded=" + loadedReference
        + "; partLayer=" + part.gameObject.layer + "; visualLayer=" + board.layer + "; opacity=" + opacity);
    }
  }

  public void ApplyOpacity() {
    float alpha = ReferenceOpacityMath.DisplayOpacity(opacity);
    // In the editor the normalized value is written back, so the persisted opacity matches what is
    // displayed.
    if (HighLogic.LoadedSceneIsEditor) opacity = alpha;
    if (board == null) return;
    var r = board.GetComponent<MeshRenderer>();
    // At alpha 0 the renderer is disabled; SliceReady also refuses slicing then.
    r.enabled = alpha > 0f;
    if (IsModel) {
      if (modelMaterials == null) return;
      // Prefab renderers in the editor can carry Highlighter MaterialPropertyBlocks.
      // Clear them on every refresh.
      r.SetPropertyBlock(null);
      r.sharedMaterials = modelMaterials;
      bool transparent = false;
      for (int i = 0; i < modelMaterials.Length; i++) {
        Material m = modelMaterials[i];
        // With textures off, each surface gets a flat grey-blue colour and no texture.
        Color authored = textureEnabled ? modelColors[i] : new Color(.78f,.82f,.87f);
        Color color = authored;
        // Example: an adjusted surface alpha of 0.8 at opacity 0.5 gives 0.4, which Fade then
        // judges.
        color.a *= alpha;
        bool mesh_transparent = ReferenceOpacityMath.Fade(color.a, textureEnabled,
          modelAlphaModes[i], modelGradedAlpha[i]);
        bool mesh_cutoff = ReferenceOpacityMath.Cutout(mesh_transparent, textureEnabled,
          modelAlphaModes[i], modelAlpha[i]);
        transparent |= mesh_transparent;
        Shader shader = ReferenceShader(mesh_transparent, mesh_cutoff);
        // Shaders are swapped only when they differ from the current one.
        if (m.shader != shader) m.shader = shader;
        m.color = color;
        m.mainTexture = textureEnabled ? modelTextures[i] : null;
        if (mesh_transparent) {
          m.SetFloat("_Opacity", 1f);
          m.SetFloat("_Fresnel", 0f);
          m.SetColor("_BurnColor", Color.white);
        }
        // _Mode 2/1/0, the blend factors, ZWrite and the keywords follow the Standard shader's
        // Fade, Cutout and Opaque setups. Queue 3000 is Transparent, 2450 is AlphaTest, and -1
        // uses the shader's own queue.
        m.SetFloat("_Mode", mesh_transparent ? 2f : mesh_cutoff ? 1f : 0f);
        m.SetOverrideTag("RenderType", mesh_transparent ? "Transparent"
          : mesh_cutoff ? "TransparentCutout" : "Opaque");
        m.SetInt("_SrcBlend", mesh_transparent ? (int)Rendering.BlendMode.SrcAlpha : (int)Rendering.BlendMode.One);
        m.SetInt("_DstBlend", mesh_transparent ? (int)Rendering.BlendMode.OneMinusSrcAlpha : (int)Rendering.BlendMode.Zero);
        m.SetInt("_ZWrite", mesh_transparent ? 0 : 1);
        if (mesh_cutoff) m.EnableKeyword("_ALPHATEST_ON"); else m.DisableKeyword("_ALPHATEST_ON");
        m.SetFloat("_Cutoff", modelCutoffs[i]);
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        if (mesh_transparent) m.EnableKeyword("_ALPHABLEND_ON"); else m.DisableKeyword("_ALPHABLEND_ON");
        m.renderQueue = mesh_transparent ? 3000 : mesh_cutoff ? 2450 : -1;
        appearance.Clear();
        appearance.SetColor("_Color", color);
        appearance.SetFloat("_Opacity", 1f);
        appearance.SetFloat("_Fresnel", 0f);
        appearance.SetColor("_BurnColor", Color.white);
        // The ambient fill comes from the authored colour before opacity scaling, so it does not
        // dim with opacity.
        appearance.SetColor("_TemperatureColor", ReferenceOpacityMath.AmbientFill(authored));
        appearance.SetColor("_RimColor", modelHoverColor);
        appearance.SetFloat("_RimFalloff", 2.5f);
        // The block is applied per material index, so each surface keeps its own colour.
        r.SetPropertyBlock(appearance, i);
      }
      // A single transparent surface turns shadow casting off for the whole model.
      r.shadowCastingMode = transparent
        ? Rendering.ShadowCastingMode.Off : Rendering.ShadowCastingMode.On;
      return;
    }
    if (material != null) {
      r.sharedMaterial = material;
      // The picture is tinted white, and alpha goes both into the material colour and into the
      // renderer block.
      Color color = new Color(1, 1, 1, alpha);
      material.color = color;
      appearance.Clear();
      appearance.SetColor("_Color", color);
      // Keep the image separate from the shared white material. KSP highlighting
      // replaces material colors during hover states; the renderer block protects
      // this ModuleCraftReferenceImage's live opacity.
      appearance.SetColor("_RendererColor", Color.white);
      appearance.SetFloat("_Opacity", alpha);
      r.SetPropertyBlock(appearance);
    }
  }

  /// <summary>
  /// The shaders are cached statically for all instances once found. A missing cutout shader falls
  /// back to Standard, while a missing translucent or Standard shader throws.
  /// </summary>
  static Shader opaqueReferenceShader;
  static Shader cutoutReferenceShader;
  static Shader fadeReferenceShader;
  static Shader ReferenceShader(bool transparent, bool cutout) {
    if (transparent) {
      if (fadeReferenceShader == null) fadeReferenceShader = Shader.Find("KSP/Alpha/Translucent");
      if (fadeReferenceShader == null)
        throw new InvalidOperationException("KSP translucent shader is unavailable.");
      return fadeReferenceShader;
    }
    if (cutout) {
      if (cutoutReferenceShader == null) cutoutReferenceShader = Shader.Find("KSP/Alpha/Cutoff") ?? Shader.Find("Standard");
      return cutoutReferenceShader;
    }
    if (opaqueReferenceShader == null) opaqueReferenceShader = Shader.Find("Standard");
    if (opaqueReferenceShader == null) throw new InvalidOperationException("Standard model shader is unavailable.");
    return opaqueReferenceShader;
  }

  void ClearModelMaterials() {
    // Destroys only the materials and textures that SetModel created.
    if (modelMaterials != null) foreach (Material m in modelMaterials) if (m != null) UnityEngine.Object.Destroy(m);
    if (modelTextures != null) foreach (Texture2D t in modelTextures) if (t != null) UnityEngine.Object.Destroy(t);
    modelMaterials = null; modelColors = null; modelTextures = null; modelAlpha = null; modelGradedAlpha = null;
    modelAlphaModes = null; modelCutoffs = null;
  }

  void HideOriginalVisual() {
    // Only renderers and colliders whose nearest Part is this part are hidden, so attached child
    // parts keep their own visuals.
    foreach (Renderer r in part.GetComponentsInChildren<Renderer>())
      if (r.GetComponentInParent<Part>() == part) r.enabled = false;
    foreach (Collider c in part.GetComponentsInChildren<Collider>())
      if (c.GetComponentInParent<Part>() == part) c.enabled = false;
  }

  void ClearVisual() {
    ReleaseSliceSource();
    ClearModelMaterials();
    if (board != null) {
      // Child parts nested under the board are moved back under the part, keeping their world
      // position, before the board is destroyed.
      if (HighLogic.LoadedSceneIsEditor)
        foreach (Part child in part.children)
          if (child != null && child.transform.IsChildOf(board.transform))
            child.transform.SetParent(part.transform, true);
      // Deactivated first because Destroy takes effect only at the end of the frame.
      board.SetActive(false);
      UnityEngine.Object.Destroy(board);
    }
    // ReleaseSliceSource destroyed sliceSource only when it differed from mesh, so a shared object
    // is destroyed exactly once, here.
    if (mesh != null) UnityEngine.Object.Destroy(mesh);
    if (material != null) UnityEngine.Object.Destroy(material);
    if (texture != null) UnityEngine.Object.Destroy(texture);
    board = null; mesh = null; material = null; texture = null; appliedWidth = 0f;
    // Reset so the next visual relayers itself and logs its state again.
    visualLayerKnown = renderStateLogged = false;
  }

  void OnDestroy() {
    ReleaseSliceSource();
    ClearModelMaterials();
    if (board != null) UnityEngine.Object.Destroy(board);
    if (mesh != null) UnityEngine.Object.Destroy(mesh);
    if (material != null) UnityEngine.Object.Destroy(material);
    if (texture != null) UnityEngine.Object.Destroy(texture);
  }

  /// <summary>
  /// Returns the displayed, possibly sliced, mesh with the board's world matrix; false whenever
  /// SliceReady is false.
  /// </summary>
  internal bool TryGetSliceContourSource(out Mesh displayed, out Matrix4x4 localToWorld) {
    displayed = null;
    localToWorld = Matrix4x4.identity;
    if (!SliceReady) return false;
    displayed = mesh;
    localToWorld = board.transform.localToWorldMatrix;
    return true;
  }

  /// <summary>
  /// Undo, redo and restore use this stricter gate: no pending Save As, and the part must be in the
  /// current ship. Unlike SliceReady, it does not require opacity above 0.
  /// </summary>
  bool LocalSliceReady {
    get {
      return HighLogic.LoadedSceneIsEditor && !EditorFileActions.SaveAsPending
        && IsModel && board != null && mesh != null && sliceSource != null
        && EditorLogic.fetch != null && EditorLogic.fetch.ship != null
        && EditorLogic.fetch.ship.parts.Contains(part);
    }
  }

  ReferenceSliceHistory CurrentSliceHistory() {
    string current = sliceOperations ?? "";
    // The history is rebuilt from the persisted string whenever the two disagree, so Current
    // always equals sliceOperations.
    if (localSliceHistory == null || localSliceHistory.Current != current)
      localSliceHistory = ReferenceSliceHistory.FromCurrent(current);
    return localSliceHistory;
  }
  ReferenceSliceHistory PrepareSliceHistoryCommit(string encoded) {
    return CurrentSliceHistory().Push(encoded);
  }
  void RecordSliceHistory(ReferenceSliceHistory value) { localSliceHistory = value; }
  void ClearLocalSliceHistory() { localSliceHistory = null; }
  /// <summary>
  /// These three properties report false instead of throwing if history parsing fails.
  /// </summary>
  public bool CanUndoSlice { get { try { return LocalSliceReady && CurrentSliceHistory().CanUndo; } catch { return false; } } }
  public bool CanRedoSlice { get { try { return LocalSliceReady && CurrentSliceHistory().CanRedo; } catch { return false; } } }
  public bool CanRestoreUncut { get { try { return LocalSliceReady && CurrentSliceHistory().Current.Length > 0; } catch { return false; } } }
  public void UndoSlice() {
    RequireLocalSliceReady();
    ReferenceSliceHistory history = CurrentSliceHistory();
    if (history.CanUndo) ApplyLocalSliceHistory(history.Undo());
  }
  public void RedoSlice() {
    RequireLocalSliceReady();
    ReferenceSliceHistory history = CurrentSliceHistory();
    if (history.CanRedo) ApplyLocalSliceHistory(history.Redo());
  }
  public void RestoreUncut() {
    RequireLocalSliceReady();
    ReferenceSliceHistory history = CurrentSliceHistory();
    // Restoring pushes an empty operation string as a new entry, so the restore itself can be
    // undone.
    if (history.Current.Length > 0) ApplyLocalSliceHistory(history.Push(""));
  }
  void RequireLocalSliceReady() {
    if (!LocalSliceReady) throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
  }
  void ApplyLocalSliceHistory(ReferenceSliceHistory target) {
    RequireLocalSliceReady();
    // Snapshot of operations, applied string and history for rollback.
    string desired = target.Current, oldOperations = sliceOperations,
      oldApplied = sliceApplied;
    ReferenceSliceHistory oldHistory = localSliceHistory;
    EditorLogic editor = EditorLogic.fetch;
    ShipConstruct ship = editor.ship;
    GameObject sourceBoard = board;
    Mesh source = sliceSource, oldMesh = mesh,
         replacement = BuildSliceMesh(ReferenceSliceMath.Parse(desired));
    bool assigned = false;
    try {
      CraftBackup.Save(ship, "BeforeModelSliceHistory");
      // The same guard runs after every call that can run other code (backup save, SetBackup, the
      // ship-modified event). Any change to the editor, ship, board, source, mesh or operations
      // aborts into the rollback.
      if (!LocalSliceReady || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || board != sourceBoard || sliceSource != source
          || mesh != oldMesh || (sliceOperations ?? "") != (oldOperations ?? ""))
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      editor.SetBackup();
      if (!LocalSliceReady || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || board != sourceBoard || sliceSource != source
          || mesh != oldMesh || (sliceOperations ?? "") != (oldOperations ?? ""))
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      AssignSliceMesh(replacement); assigned = true;
      sliceOperations = desired; sliceApplied = desired;
      // Fired after the new mesh and string are in place, so listeners see the sliced state.
      GameEvents.onEditorShipModified.Fire(ship);
      if (!LocalSliceReady || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || board != sourceBoard || sliceSource != source
          || mesh != replacement || sliceOperations != desired)
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      editor.SetBackup();
      if (!LocalSliceReady || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || board != sourceBoard || sliceSource != source
          || mesh != replacement || sliceOperations != desired)
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      // The history advances only after every check has passed.
      localSliceHistory = target;
    } catch {
      // The rollback happens only while the state is still exactly what this method left; if
      // something else replaced it meanwhile, it is left alone.
      bool sameRendererAndHistory = board == sourceBoard && sliceSource == source
        && mesh == (assigned ? replacement : oldMesh)
        && (sliceOperations ?? "") == (assigned ? desired : oldOperations ?? "");
      if (sameRendererAndHistory) {
        if (mesh != oldMesh) AssignSliceMesh(oldMesh);
        sliceOperations = oldOperations;
        sliceApplied = oldApplied;
        localSliceHistory = oldHistory;
      }
      // The replacement is destroyed unless it is the source, the old mesh or the mesh now shown.
      if (replacement != null && replacement != source && replacement != oldMesh && replacement != mesh)
        UnityEngine.Object.Destroy(replacement);
      throw;
    }
    // On success, the previous sliced mesh is freed; the unsliced source is never destroyed here.
    if (oldMesh != source && oldMesh != replacement) UnityEngine.Object.Destroy(oldMesh);
  }
  public bool SliceReady { get { return HighLogic.LoadedSceneIsEditor && IsModel && board != null && mesh != null && sliceSource != null && opacity > 0f; } }
  /// <summary>
  /// World-space renderer bounds; needs a built board.
  /// </summary>
  public Bounds SliceBounds { get { return board.GetComponent<Renderer>().bounds; } }
  void InitializeSliceMesh() { sliceSource = mesh; sliceApplied = ""; RefreshSliceGeometry(); }
  void ReleaseSliceSource() {
    if (sliceSource != null && sliceSource != mesh) UnityEngine.Object.Destroy(sliceSource);
    sliceSource = null; sliceApplied = null; ClearLocalSliceHistory();
  }
  public void RefreshSliceGeometry() {
    // Returns early when the current string was already replayed.
    if (!IsModel || board == null || sliceSource == null || sliceApplied == (sliceOperations ?? "")) return;
    string desired = sliceOperations ?? "";
    Mesh replacement = null;
    try {
      replacement = BuildSliceMesh(ReferenceSliceMath.Parse(desired));
      Mesh old = mesh;
      AssignSliceMesh(replacement);
      if (old != sliceSource && old != replacement) UnityEngine.Object.Destroy(old);
      sliceApplied = desired;
    } catch (Exception e) {
      if (replacement != null && replacement != sliceSource && replacement != mesh)
        UnityEngine.Object.Destroy(replacement);
      // Marked as applied even on failure, so a string that cannot be replayed is not retried on
      // each refresh; the mesh shown stays as it was.
      sliceApplied = desired;
      Debug.LogWarning("[CraftHelper] Model slice restore: " + e.Message);
    }
  }
  SliceMeshData SourceSliceData() {
    var groups = new List<int[]>();
    // Triangles are copied per submesh so the sliced groups keep lining up with the materials.
    for (int i = 0; i < sliceSource.subMeshCount; i++) groups.Add(sliceSource.GetTriangles(i));
    return new SliceMeshData(sliceSource.vertices, sliceSource.normals, sliceSource.uv, groups);
  }
  Mesh BuildSliceMesh(List<SliceOperation> operations) {
    // No operations means the shared unsliced mesh is shown, with no copy.
    if (operations.Count == 0) return sliceSource;
    SliceMeshData replayed = ReferenceSliceMath.Replay(SourceSliceData(), operations);
    // The triangle indices are summed as long; a slice that removes every triangle is rejected.
    if (replayed.groups.Sum(g => (long)g.Length) == 0)
      throw new InvalidOperationException(L10n.Text("모델 전체가 제거되는 절단은 적용하지 않았습니다."));
    Mesh sliced = new Mesh { name = "CraftHelper.SlicedReference" };
    // 32-bit indices allow replayed meshes with more than 65535 vertices.
    sliced.indexFormat = Rendering.IndexFormat.UInt32;
    try {
      sliced.vertices = replayed.vertices;
      sliced.subMeshCount = replayed.groups.Count;
      // Replayed UVs and normals are used only when their length matches the vertices; otherwise
      // UVs are omitted and normals recalculated.
      if (replayed.uv != null && replayed.uv.Length == replayed.vertices.Length) sliced.uv = replayed.uv;
      for (int i = 0; i < replayed.groups.Count; i++) sliced.SetTriangles(replayed.groups[i], i);
      if (replayed.normals != null && replayed.normals.Length == replayed.vertices.Length)
        sliced.normals = replayed.normals; else sliced.RecalculateNormals();
      sliced.RecalculateBounds();
      return sliced;
    } catch { UnityEngine.Object.Destroy(sliced); throw; }
  }
  void AssignSliceMesh(Mesh next) {
    MeshFilter filter = board.GetComponent<MeshFilter>();
    MeshCollider collider = board.GetComponent<MeshCollider>();
    // Without a collider, as in flight, only the filter changes. With one, the collider is cleared
    // and reassigned so it rebuilds from the new mesh; on failure, both go back to the old mesh.
    if (collider == null) {
      filter.sharedMesh = next;
      mesh = next;
      return;
    }
    Mesh old = mesh;
    try {
      filter.sharedMesh = next;
      collider.sharedMesh = null;
      collider.sharedMesh = next;
      mesh = next;
    } catch {
      filter.sharedMesh = old;
      collider.sharedMesh = null;
      collider.sharedMesh = old;
      throw;
    }
  }
  public SliceOperation WorldSlice(Vector3 normal, Vector3 first, Vector3 second, int mode) {
    if (!SliceReady) throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
    Matrix4x4 w = board.transform.localToWorldMatrix;
    // A world plane normal maps to board-local space through the transposed local-to-world matrix
    // and is then normalized. Example: a uniform board scale of 2 maps world (0,1,0) to (0,2,0),
    // and then to (0,1,0). A world point at y = 3 with the board at the origin becomes local y =
    // 1.5, which is the plane offset.
    Vector3 n = w.transpose.MultiplyVector(normal);
    float length = n.magnitude;
    if (length < 1e-12f || float.IsNaN(length) || float.IsInfinity(length))
      throw new InvalidOperationException(L10n.Text("절단 방향을 계산할 수 없습니다."));
    n /= length;
    Vector3 a = board.transform.InverseTransformPoint(first), b = board.transform.InverseTransformPoint(second);
    return ReferenceSliceMath.Validate(new SliceOperation(mode, n, Vector3.Dot(n, a), Vector3.Dot(n, b)));
  }
  public SliceOperation WorldSliceBand(Vector3 firstNormal, Vector3 first, Vector3 secondNormal, Vector3 second) {
    // Each side is computed as a single plane with both offsets at its own point, and the two are
    // then joined into one validated operation with mode 2.
    SliceOperation a = WorldSlice(firstNormal, first, first, 0), b = WorldSlice(secondNormal, second, second, 0);
    return ReferenceSliceMath.Validate(new SliceOperation(2, a.normal, a.first, b.normal, b.first));
  }
  public void CommitSlice(SliceOperation operation) {
    // Same gate as LocalSliceReady plus SliceReady's opacity check.
    if (!SliceReady || EditorFileActions.SaveAsPending || EditorLogic.fetch == null || EditorLogic.fetch.ship == null || !EditorLogic.fetch.ship.parts.Contains(part)) throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
    List<SliceOperation> operations = ReferenceSliceMath.Parse(sliceOperations ?? "");
    // The validated operation is appended to the parsed current list, and that full list is
    // serialized and replayed from the unsliced source.
    operations.Add(ReferenceSliceMath.Validate(operation));
    string desired = ReferenceSliceMath.Serialize(operations);
    // The new history is computed before the mesh is built but recorded only after every guard has
    // passed; the guard and rollback steps below mirror ApplyLocalSliceHistory.
    ReferenceSliceHistory history = PrepareSliceHistoryCommit(desired);
    Mesh replacement = BuildSliceMesh(operations);
    Mesh oldMesh = mesh;
    string oldOperations = sliceOperations;
    string oldApplied = sliceApplied;
    ReferenceSliceHistory oldHistory = localSliceHistory;
    EditorLogic editor = EditorLogic.fetch;
    ShipConstruct ship = editor.ship;
    GameObject sourceBoard = board;
    Mesh source = sliceSource;
    bool assigned = false;
    try {
      CraftBackup.Save(ship, "BeforeModelSlice");
      if (!SliceReady || EditorFileActions.SaveAsPending || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || !ship.parts.Contains(part) || board != sourceBoard
          || sliceSource != source || mesh != oldMesh || (sliceOperations ?? "") != (oldOperations ?? ""))
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      editor.SetBackup();
      if (!SliceReady || EditorFileActions.SaveAsPending || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || !ship.parts.Contains(part) || board != sourceBoard
          || sliceSource != source || mesh != oldMesh || (sliceOperations ?? "") != (oldOperations ?? ""))
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      AssignSliceMesh(replacement); assigned = true;
      sliceOperations = desired; sliceApplied = desired;
      GameEvents.onEditorShipModified.Fire(ship);
      if (!SliceReady || EditorFileActions.SaveAsPending || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || !ship.parts.Contains(part) || board != sourceBoard
          || sliceSource != source || mesh != replacement || sliceOperations != desired)
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      editor.SetBackup();
      if (!SliceReady || EditorFileActions.SaveAsPending || !ReferenceEquals(editor, EditorLogic.fetch)
          || !ReferenceEquals(ship, editor.ship) || !ship.parts.Contains(part) || board != sourceBoard
          || sliceSource != source || mesh != replacement || sliceOperations != desired)
        throw new InvalidOperationException(L10n.Text("참고용 3D 모델을 선택하세요."));
      RecordSliceHistory(history);
    } catch {
      bool sameRendererAndHistory = board == sourceBoard && sliceSource == source
        && mesh == (assigned ? replacement : oldMesh)
        && (sliceOperations ?? "") == (assigned ? desired : oldOperations ?? "");
      if (sameRendererAndHistory) {
        if (mesh != oldMesh) AssignSliceMesh(oldMesh);
        sliceOperations = oldOperations;
        sliceApplied = oldApplied;
        localSliceHistory = oldHistory;
      }
      if (replacement != null && replacement != source && replacement != oldMesh && replacement != mesh)
        UnityEngine.Object.Destroy(replacement);
      throw;
    }
    if (oldMesh != source && oldMesh != replacement) UnityEngine.Object.Destroy(oldMesh);
  }
}
}
