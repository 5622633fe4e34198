/*
 * Attaches a weight plate and a shaker cup to a rigged character, poses them in its hands for
 * named animation cues, and flies a second shaker along an arc to a target body. Bind loads the
 * meshes and palette materials from an embedded JSON resource once per process, shared by every
 * instance. It then builds three renderers under the rig root and appends them to the
 * CharacterModel's base renderer list. Show is called per cue to toggle and place the plate and
 * held cup. Throw schedules a launch that LateUpdate starts and animates. Show, Throw and
 * LateUpdate do nothing until a successful Bind has set the root and renderers.
 */
namespace RiftSurvivor {
#pragma warning disable CS1591, CS0618, CA1801, IDE0060
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using RR = UnityEngine.Rendering;

[DefaultExecutionOrder(31000)]
internal sealed class CuiGear : MonoBehaviour {
  /// <summary>
  /// Shape of the embedded JSON: each piece has a kind, an RGB colour of three floats, flat xyz
  /// vertex triples, and triangle indices counted from that piece's own first vertex.
  /// </summary>
  [Serializable] private sealed class Document { public Piece[] parts; }

  [Serializable] private sealed class Piece {
    public string kind;
    public float[] color;
    public float[] vertices;
    public int[] triangles;
  }

  private sealed class Prop {
    internal Mesh mesh;
    internal Material material;
  }

  /// <summary>
  /// Grip offsets in each hand bone's local space, mirrored on x so both hands hold at matching
  /// points.
  /// </summary>
  private static readonly Vector3 RightGrip = new Vector3(0.035f, -0.032f, 0.015f);
  private static readonly Vector3 LeftGrip = new Vector3(-0.035f, -0.032f, 0.015f);
  private static Prop plateAsset, shakerAsset;
  /// <summary>
  /// Set after one failed load, so every later Bind returns at once instead of retrying.
  /// </summary>
  private static bool loadFailed;

  private Transform root, rightHand, leftHand;
  private CharacterModel owner;
  private SkinnedMeshRenderer bodyRenderer;
  private MeshRenderer plate, heldCup, thrownCup;
  private CharacterModel.RendererInfo[] registered;
  private CharacterBody receiver;
  private bool pending, flying;
  /// <summary>
  /// Flight state: launch time, start time, duration and peak height of the current throw, fixed at
  /// release.
  /// </summary>
  private float releaseAt, flightStart, flightDuration, arcHeight;
  private Vector3 launchPoint;
  private Quaternion launchRotation;

  internal void Bind(CuiRig rig, SkinnedMeshRenderer renderer, CharacterModel model) {
    // Headless runs and a null graphics device get no props at all.
    if (Application.isBatchMode || SystemInfo.graphicsDeviceType == RR.GraphicsDeviceType.Null ||
        rig == null || !rig.Root || !renderer || loadFailed) return;
    if (!rig.Bones.TryGetValue("RightHand", out var right) ||
        !rig.Bones.TryGetValue("LeftHand", out var left) || !right || !left) return;
    // A null plateAsset means the props are not loaded yet; the shader is borrowed from the body's
    // own material.
    if (plateAsset == null) {
      var source = renderer.sharedMaterial;
      if (!source || !source.shader) return;
      try { LoadProps(source.shader); }
      catch (Exception error) {
        loadFailed = true;
        Debug.LogWarning("[CuiGe] Unable to load gym props: " + error.Message);
        return;
      }
    }
    // Rebinding to a different model first strips the three renderers from the old model's list.
    if (owner && owner != model) RemoveRenderers();
    root = rig.Root; rightHand = right; leftHand = left; owner = model; bodyRenderer = renderer;
    // Prepare reuses existing instances, so a rebind only reparents and hides them.
    plate = Prepare(plate, plateAsset, "CuiIronPlate");
    heldCup = Prepare(heldCup, shakerAsset, "CuiHeldShaker");
    thrownCup = Prepare(thrownCup, shakerAsset, "CuiFlyingShaker");
    RegisterRenderers();
  }

  internal void Show(string cue, float normalizedTime, Quaternion plateOrientation,
                     Quaternion shakerOrientation) {
    if (!root || !plate || !leftHand || !rightHand) return;
    bool slam = cue == "slam" || cue == "slamHeavy";
    bool drink = cue == "drink" || cue == "aim" || cue == "throw";
    SetVisible(plate, slam);
    // During "throw" the held cup hides once normalizedTime reaches 0.42, e.g. at 0.5 it is hidden
    // and only the thrown cup can show.
    SetVisible(heldCup, drink && (cue != "throw" || normalizedTime < 0.42f));
    if (slam) {
      // The plate sits at the world midpoint of both grip points, converted into root-local space.
      Vector3 center = (rightHand.TransformPoint(RightGrip) +
                        leftHand.TransformPoint(LeftGrip)) * 0.5f;
      plate.transform.localPosition = root.InverseTransformPoint(center);
      plate.transform.localRotation = plateOrientation;
    }
    if (drink) {
      heldCup.transform.localPosition = root.InverseTransformPoint(rightHand.TransformPoint(RightGrip));
      heldCup.transform.localRotation = shakerOrientation;
    }
  }

  internal void Throw(CharacterBody target, float delay) {
    if (!target || !thrownCup) return;
    receiver = target;
    // A negative delay is clamped, so the launch happens on the next LateUpdate.
    releaseAt = Time.time + Mathf.Max(0f, delay);
    pending = true;
  }

  private void LateUpdate() {
    if (!root || !bodyRenderer || !thrownCup) return;
    // Runs every frame because baseRendererInfos can be replaced elsewhere; when the array
    // reference is unchanged it returns at once.
    RegisterRenderers();
    // Props follow the body's visibility, so they vanish whenever the body is forced off.
    bool hidden = bodyRenderer.forceRenderingOff || (!owner && !bodyRenderer.enabled);
    plate.forceRenderingOff = heldCup.forceRenderingOff = thrownCup.forceRenderingOff = hidden;
    float now = Time.time;
    if (!receiver) {
      // A destroyed or cleared receiver cancels any pending or running flight.
      if (pending || flying) EndFlight();
      return;
    }
    if (pending && now >= releaseAt) {
      pending = false; flying = true;
      launchPoint = rightHand.TransformPoint(RightGrip);
      launchRotation = heldCup.transform.rotation;
      flightStart = now;
      float distance = Vector3.Distance(launchPoint, receiver.corePosition);
      // Worked example: at distance 10, duration is 0.18 + 0.08 = 0.26 s and arc is 0.18 + 0.7 =
      // 0.88; at distance 50 they clamp to 0.4 s and 1.4.
      flightDuration = Mathf.Clamp(0.18f + distance * 0.008f, 0.2f, 0.4f);
      arcHeight = Mathf.Clamp(0.18f + distance * 0.07f, 0.2f, 1.4f);
      SetVisible(thrownCup, true);
    }
    if (!flying) return;
    float t = Mathf.Clamp01((now - flightStart) / flightDuration);
    // The end point tracks the receiver each frame, and 4t(1-t) lifts the cup by the full
    // arcHeight at t = 0.5 and by zero at both ends.
    thrownCup.transform.position = Vector3.Lerp(launchPoint, receiver.corePosition, t) +
                                   Vector3.up * (4f * t * (1f - t) * arcHeight);
    // The cup tumbles 235 degrees about its local x axis over the whole flight.
    thrownCup.transform.rotation = launchRotation * Quaternion.Euler(235f * t, 0f, 0f);
    if (t >= 1f) EndFlight();
  }

  private void EndFlight() { pending = flying = false; receiver = null; SetVisible(thrownCup, false); }

  private MeshRenderer Prepare(MeshRenderer instance, Prop asset, string label) {
    if (!instance) {
      // A new holder copies the body's layer and shadow settings so it renders and casts shadows
      // like the body.
      var holder = new GameObject(label) { layer = bodyRenderer.gameObject.layer };
      holder.AddComponent<MeshFilter>().sharedMesh = asset.mesh;
      instance = holder.AddComponent<MeshRenderer>();
      instance.sharedMaterial = asset.material;
      instance.shadowCastingMode = bodyRenderer.shadowCastingMode;
      instance.receiveShadows = bodyRenderer.receiveShadows;
    }
    instance.transform.SetParent(root, false);
    instance.transform.localScale = Vector3.one;
    SetVisible(instance, false);
    return instance;
  }

  private static void SetVisible(Renderer prop, bool visible) {
    if (prop && prop.gameObject.activeSelf != visible) prop.gameObject.SetActive(visible);
  }

  private void RegisterRenderers() {
    if (!owner || !bodyRenderer) return;
    var current = owner.baseRendererInfos;
    if (current == null || current == registered) return;
    var updated = new List<CharacterModel.RendererInfo>(current);
    void Include(MeshRenderer renderer, Prop asset) {
      // Renderers already in the list are skipped, so repeated calls add no duplicates.
      if (updated.Exists(info => info.renderer == renderer)) return;
      updated.Add(new CharacterModel.RendererInfo {
        renderer = renderer,
        defaultMaterial = asset.material,
        defaultShadowCastingMode = bodyRenderer.shadowCastingMode,
        ignoreOverlays = false
      });
    }
    Include(plate, plateAsset); Include(heldCup, shakerAsset); Include(thrownCup, shakerAsset);
    // When nothing was added the same array reference is kept, so it matches registered and later
    // calls return early.
    registered = updated.Count == current.Length ? current : updated.ToArray();
    owner.baseRendererInfos = registered; owner.materialsDirty = true;
  }

  private void RemoveRenderers() {
    if (!owner || owner.baseRendererInfos == null) return;
    var updated = new List<CharacterModel.RendererInfo>(owner.baseRendererInfos);
    // The object casts compare plain references, bypassing Unity's overloaded equality, so entries
    // still match after the prop objects are destroyed.
    updated.RemoveAll(info => (object)info.renderer == (object)plate ||
                              (object)info.renderer == (object)heldCup ||
                              (object)info.renderer == (object)thrownCup);
    // Clearing registered makes the next RegisterRenderers rebuild the list.
    owner.baseRendererInfos = updated.ToArray(); owner.materialsDirty = true; registered = null;
  }

  private void OnDestroy() {
    RemoveRenderers();
    if (plate) Destroy(plate.gameObject);
    if (heldCup) Destroy(heldCup.gameObject);
    if (thrownCup) Destroy(thrownCup.gameObject);
  }

  private static void LoadProps(Shader shader) {
    Document document;
    using (var stream = typeof(CuiGear).Assembly.GetManifestResourceStream("RiftSurvivor.props.json"))
    using (var reader = new StreamReader(stream ?? throw new InvalidDataException("Embedded prop mesh missing.")))
      document = JsonUtility.FromJson<Document>(reader.ReadToEnd());
    // The same parse feeds both props, and a missing or malformed kind throws from BuildProp.
    if (document?.parts == null) throw new InvalidDataException("No prop parts found.");
    plateAsset = BuildProp("plate", document.parts, shader);
    shakerAsset = BuildProp("shaker", document.parts, shader);
  }

  private static Prop BuildProp(string kind, Piece[] all, Shader shader) {
    // All pieces of one kind merge into a single mesh, and each piece gets one texel of a one-row
    // palette texture.
    var pieces = Array.FindAll(all, piece => piece.kind == kind);
    if (pieces.Length == 0) throw new InvalidDataException("Missing prop: " + kind);
    var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var indices = new List<int>();
    var palette = new Color32[pieces.Length];
    for (int i = 0; i < pieces.Length; i++) {
      var piece = pieces[i];
      if (piece.color?.Length != 3 || piece.vertices == null || piece.vertices.Length % 3 != 0 ||
          piece.triangles == null || piece.triangles.Length % 3 != 0)
        throw new InvalidDataException("Invalid geometry for " + kind);
      int first = vertices.Count;
      for (int v = 0; v < piece.vertices.Length; v += 3) {
        vertices.Add(new Vector3(piece.vertices[v], piece.vertices[v + 1], piece.vertices[v + 2]));
        // Every vertex of piece i samples the centre of texel i; with 3 pieces, piece 1 gets u =
        // 1.5 / 3 = 0.5.
        uv.Add(new Vector2((i + .5f) / pieces.Length, .5f));
      }
      foreach (int index in piece.triangles) {
        // Indices are checked against this piece's vertex count (vertices.Count - first), then
        // offset into the merged mesh.
        if (index < 0 || index >= vertices.Count - first) throw new InvalidDataException("Invalid prop triangle.");
        indices.Add(first + index);
      }
      palette[i] = new Color(piece.color[0], piece.color[1], piece.color[2], 1f);
    }
    var mesh = new Mesh { name = "CuiGear_" + kind };
    mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(indices, 0);
    // UploadMeshData(true) drops the CPU copy, so the mesh is no longer readable after this line.
    CombatVisuals.SmoothNormals(mesh, 42f); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
    // Point filtering and clamping keep each piece a flat colour with no blending between
    // neighbouring texels.
    var paletteTexture = new Texture2D(pieces.Length, 1, TextureFormat.RGBA32, false, false) {
      name = mesh.name + "Palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
    };
    paletteTexture.SetPixels32(palette); paletteTexture.Apply(false, false);
    var material = CombatVisuals.Surface(mesh.name + "Material", paletteTexture,
                                         kind == "plate" ? .42f : .28f, null, 0f);
    return new Prop { mesh = mesh, material = material };
  }
}
}
