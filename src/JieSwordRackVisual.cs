/*
 * Shows an arc of jade reserve swords behind a character, one for each ready sword reported by
 * JieSwords.ReadyCount, on clients only. LateUpdate builds the rack lazily and hides it while the
 * character's model is invisible. It also poses each ready sword every frame through SocketPose
 * and grows it in using its reveal value. Clear destroys the rack on death, on disable, or when no
 * client is active, and the next visible frame rebuilds it.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor;

/// <summary>
/// The high execution order makes this LateUpdate run after components with lower order in the same
/// frame.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(31100)]
internal sealed class JieSwordRackVisual : MonoBehaviour
{
    private CharacterBody owner;
    private CharacterModel model;
    private SkinnedMeshRenderer bodyRenderer;
    private SkinnedMeshRenderer[] skinCandidates;
    private Transform rack;
    private readonly Transform[] swords = new Transform[JieSwords.Capacity];
    private readonly float[] reveal = new float[JieSwords.Capacity];

    private void Awake()
    {
        owner = GetComponent<CharacterBody>();
        model = GetComponentInChildren<CharacterModel>(true);
        skinCandidates = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        ResolveBodyRenderer();
    }

    internal static void SocketPose(CharacterBody body, int index, out Vector3 position, out Quaternion rotation)
    {
        var forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
        forward = Vector3.ProjectOnPlane(forward, Vector3.up);
        if (forward.sqrMagnitude < .001f)
        {
            forward = Vector3.forward;
        }

        var orientation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        // Slots alternate around the top in 12° steps: index 0 is centred, and later indices take
        // steps -1, 1, -2, 2 and so on. Odd indices fall on the negative-x side.
        var step = index == 0 ? 0 : (index + 1) / 2 * (index % 2 == 0 ? 1 : -1);
        var angle = step * 12f * Mathf.Deg2Rad;
        var bead = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f);
        // The arc has radius .74 and is centred .66 behind and .16 below the core. Each sword bobs
        // by .035 with its own phase.
        var local = new Vector3(0f, -.16f, -.66f) + bead * .74f;
        local.y += Mathf.Sin(Time.time * 1.9f + index * .7f) * .035f;
        position = body.corePosition + orientation * local;
        rotation = orientation * Quaternion.LookRotation(bead, Vector3.forward);
    }

    private void LateUpdate()
    {
        // Tearing the rack down here means a revived or re-enabled owner gets a fresh rack.
        if (!NetworkClient.active || !owner || !owner.healthComponent || !owner.healthComponent.alive)
        {
            Clear();
            return;
        }

        if (!rack)
        {
            rack = new GameObject("JieNineSwordReserve").transform;
            rack.SetParent(transform, false);
            for (var i = 0; i < swords.Length; i++)
            {
                swords[i] = new GameObject("JadeReserveSword" + (i + 1)).transform;
                swords[i].SetParent(rack, false);
                JieSwordArt.Attach(swords[i], JieSwordArt.Jade);
            }
        }

        var visible = OwnerVisible();
        rack.gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        var ready = JieSwords.ReadyCount(owner);
        for (var i = 0; i < swords.Length; i++)
        {
            var present = i < ready;
            swords[i].gameObject.SetActive(present);
            if (!present)
            {
                reveal[i] = 0f;
                continue;
            }

            // A slot reaches full size in about 1/6 s, easing from .15 up to 1.02 times.
            reveal[i] = Mathf.Min(1f, reveal[i] + Time.deltaTime * 6f);
            SocketPose(owner, i, out var position, out var rotation);
            swords[i].SetPositionAndRotation(position, rotation);
            swords[i].localScale = Vector3.one * (1.02f * Mathf.SmoothStep(.15f, 1f, reveal[i]));
        }
    }

    internal bool OwnerVisible()
    {
        // Looks up the renderer again when the cached one is gone or no longer shows the named
        // mesh, as after a skin change.
        if (!bodyRenderer || !bodyRenderer.sharedMesh || bodyRenderer.sharedMesh.name != "JieGeSkin")
        {
            ResolveBodyRenderer();
        }

        // Without a model or renderer, that check is skipped and only the remaining one applies.
        return (!model || model.invisibilityCount <= 0) &&
               (!bodyRenderer || bodyRenderer.enabled && !bodyRenderer.forceRenderingOff);
    }

    /// <summary>
    /// Looks for a renderer in this order: one whose mesh has the exact name, then the model's main
    /// renderer, then a renderer with the given object name. If none matches, the old value stays.
    /// </summary>
    private void ResolveBodyRenderer()
    {
        if (skinCandidates != null)
        {
            foreach (var candidate in skinCandidates)
            {
                if (candidate && candidate.sharedMesh && candidate.sharedMesh.name == "JieGeSkin")
                {
                    bodyRenderer = candidate;
                    return;
                }
            }
        }

        if (model && model.mainSkinnedMeshRenderer)
        {
            bodyRenderer = model.mainSkinnedMeshRenderer;
            return;
        }

        if (skinCandidates != null)
        {
            foreach (var candidate in skinCandidates)
            {
                if (candidate && candidate.name == "CommandoMesh")
                {
                    bodyRenderer = candidate;
                    return;
                }
            }
        }
    }

    private void Clear()
    {
        if (rack)
        {
            Destroy(rack.gameObject);
        }

        // Setting rack to null lets the next LateUpdate rebuild it; the swords array entries are
        // replaced during that rebuild.
        rack = null;
        for (var i = 0; i < reveal.Length; i++)
        {
            reveal[i] = 0f;
        }
    }

    private void OnDisable() => Clear();
}
