/*
 * Fades its child line renderers in over about 0.14 s, shimmers each line slightly with its own
 * phase, and fades them out between 2.7 and 3 s.
 */
using UnityEngine;

namespace RiftSurvivor
{
    sealed class PortalFramePulse : MonoBehaviour
    {
        LineRenderer[] lines;
        Color[] colors;
        float began;
        void Start()
        {
            began = Time.time;
            lines = GetComponentsInChildren<LineRenderer>();
            colors = new Color[lines.Length];
            // Starting colors are captured once and reapplied every frame, so alpha never
            // compounds. Lines added after Start are not animated.
            for (int i = 0; i < lines.Length; i++) colors[i] = lines[i].startColor;
        }
        void Update()
        {
            float age = Time.time - began;
            float opacity = Mathf.SmoothStep(0, 1, age / .14f) *
                (1 - Mathf.SmoothStep(0, 1, (age - 2.7f) / .3f));
            for (int i = 0; i < lines.Length; i++)
            {
                var color = colors[i];
                color.a *= opacity * (.84f + .16f * Mathf.Sin(age * 3 + i * .4f));
                lines[i].startColor = lines[i].endColor = color;
            }
        }
    }
}
