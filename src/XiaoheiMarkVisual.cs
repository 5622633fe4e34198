/*
 * Draws a floating amber ring with a downward pointer above a marked CharacterBody for as long as
 * that body carries a given buff. Show builds a billboarded symbol from two LineRenderer strokes.
 * It can optionally start the symbol at a hit point so it rises and grows into place. LateUpdate
 * then keeps it positioned and decides when to stop: when the target dies, when a confirmed buff
 * disappears, or when the buff never arrives within a second. Disabling the component destroys the
 * symbol, so the next Show rebuilds it.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiftSurvivor;

internal sealed class XiaoheiMarkVisual : MonoBehaviour
{
    private const float RiseTime = 0.24f;
    /// <summary>
    /// 37 points sweeping 320° from -70° to 250° at radius 0.36. This leaves a 40° gap centred
    /// straight down, where the pointer below sits.
    /// </summary>
    private static readonly Vector3[] collar = CollarArc();
    private static readonly Vector3[] pointer =
    {
        new Vector3(-0.1f, -0.34f), new Vector3(0f, -0.47f), new Vector3(0.1f, -0.34f)
    };
    private CharacterBody target;
    private BuffDef buff;
    private GameObject symbol;
    private LineRenderer rim;
    private Vector3 impactOffset;
    /// <summary>
    /// Start time of the rise animation. It also anchors the one-second wait for the buff to
    /// appear.
    /// </summary>
    private float began;
    private bool confirmed;

    internal void Show(CharacterBody body, BuffDef mark, Vector3? contact)
    {
        target = body;
        buff = mark;
        if (!symbol)
        {
            symbol = new GameObject("XiaoheiSeekerMark");
            symbol.AddComponent<Billboard>();
            rim = Stroke("AmberCollar", collar, 0.056f, XiaoheiRoundArt.Amber);
            Stroke("Index", pointer, 0.045f, XiaoheiRoundArt.Core);
            // Backdating by RiseTime makes a mark created without a contact point appear already
            // fully risen (progress 1).
            began = Time.time - RiseTime;
        }

        if (contact.HasValue)
        {
            impactOffset = contact.Value - body.corePosition;
            // A contact point restarts the rise, so the symbol starts at the impact offset and
            // eases up over 0.24s.
            began = Time.time;
        }
        confirmed = body.HasBuff(mark);
        enabled = true;
        // The symbol stays hidden until the buff is confirmed. isActiveAndEnabled is false if the
        // host object is inactive, even after enabling.
        symbol.SetActive(confirmed && isActiveAndEnabled);
        Place();
    }

    private static Vector3[] CollarArc()
    {
        Vector3[] points = new Vector3[37];
        for (int i = 0; i <= 36; i++)
        {
            float angle = (-70f + 320f * i / 36f) * Mathf.Deg2Rad;
            points[i] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.36f;
        }
        return points;
    }

    private LineRenderer Stroke(string name, Vector3[] points, float width, Color color)
    {
        LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
        line.transform.SetParent(symbol.transform, false);
        line.useWorldSpace = false;
        line.sharedMaterial = XiaoheiRoundArt.Glow;
        line.startWidth = line.endWidth = width;
        line.startColor = line.endColor = color;
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void LateUpdate()
    {
        if (!target || !target.healthComponent || !target.healthComponent.alive)
        {
            enabled = false;
            return;
        }
        if (!symbol)
        {
            // The component is enabled but has no symbol, so it rebuilds one only if the buff is
            // present.
            if (target.HasBuff(buff))
                Show(target, buff, null);
            else
                enabled = false;
            return;
        }

        if (target.HasBuff(buff))
        {
            confirmed = true;
            if (!symbol.activeSelf) symbol.SetActive(true);
        }
        else if (confirmed || Time.time - began > 1f)
        {
            enabled = false;
            return;
        }
        Place();
    }

    private void Place()
    {
        float progress = Mathf.Clamp01((Time.time - began) / RiseTime);
        // Ease-out: at progress 0.5 eased is 0.75, so most of the movement happens early.
        float eased = 1f - (1f - progress) * (1f - progress);
        // Height above the core. For height 2 and radius 1 this is max(1.8, 2.7) = 2.7.
        float overhead = Mathf.Max(target.height * 0.5f + 0.8f, target.radius + 1.7f);
        Vector3 rest = Vector3.up * overhead;
        symbol.transform.position = target.corePosition + Vector3.Lerp(impactOffset, rest, eased);
        // Radius 1 gives 1.28. The symbol starts at 0.32 of that and grows to full size.
        float scale = Mathf.Clamp(target.radius * 0.48f + 0.8f, 1f, 1.65f);
        symbol.transform.localScale = Vector3.one * (scale * Mathf.Lerp(0.32f, 1f, eased));
        rim.startColor = rim.endColor = Color.Lerp(new Color(1f, 0.86f, 0.56f), XiaoheiRoundArt.Amber, eased);
    }

    private void OnDisable()
    {
        if (!symbol) return;
        symbol.SetActive(false);
        Destroy(symbol);
        symbol = null;
    }
}
