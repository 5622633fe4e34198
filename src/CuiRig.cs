/*
 * Builds a fifteen-bone neutral skeleton parented under the model, with bone offsets taken from
 * the supplied pivots. The root's position, rotation and uniform scale come from the skinned
 * mesh's bind poses when the pelvis, head and both thigh bones can be found. Otherwise they come
 * from the mesh bounds or the model transform. Bones are created in a fixed order so that each
 * parent exists before its children, and a failed build destroys the partly made root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace RiftSurvivor
{
    // A parallel neutral armature aligned to the imported model: the one stable coordinate space
    // shared by baked clips and attachments.
    internal sealed class CuiRig
    {
        internal readonly Transform Root;
        internal readonly Transform[] OrderedBones;
        internal readonly Dictionary<string, Transform> Bones = new Dictionary<string, Transform>();

        /// <summary>
        /// Names and Parents are parallel; each parent index points to an earlier entry. Chest, the
        /// legs' upper bones and the root hang from Hips, and the head and arms hang from Chest.
        /// </summary>
        internal static readonly string[] Names = {
            "Hips","Chest","Head","LeftUpperArm","LeftLowerArm","LeftHand","RightUpperArm","RightLowerArm","RightHand",
            "LeftUpperLeg","LeftLowerLeg","LeftFoot","RightUpperLeg","RightLowerLeg","RightFoot" };
        private static readonly int[] Parents = { -1, 0, 1, 1, 3, 4, 1, 6, 7, 0, 9, 10, 0, 12, 13 };

        internal CuiRig(Transform model, SkinnedMeshRenderer original, CharacterBody body, Vector3[] pivots)
        {
            Root = new GameObject("CuiGeRig").transform;
            try
            {
                Align(model, original, body, pivots);
                OrderedBones = new Transform[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                {
                    int parent = Parents[i];
                    var bone = new GameObject(Names[i]).transform;
                    bone.SetParent(parent < 0 ? Root : OrderedBones[parent], false);
                    // pivots uses the same indexing as Names, in unscaled rig units; each bone
                    // sits at its pivot minus its parent's pivot.
                    bone.localPosition = pivots[i] - (parent < 0 ? Vector3.zero : pivots[parent]);
                    OrderedBones[i] = bone;
                    Bones.Add(Names[i], bone);
                }
            }
            catch
            {
                // The root is created before the try block, so any exception during alignment or
                // bone creation removes it before rethrowing.
                UnityEngine.Object.Destroy(Root.gameObject);
                throw;
            }
        }

        private void Align(Transform model, SkinnedMeshRenderer original, CharacterBody body, Vector3[] pivots)
        {
            // Without usable bind poses the rig stands on the body's foot position, scaled by the mesh bounds.
            float scale = Mathf.Max(0.01f, Mathf.Abs(model.lossyScale.y));
            var rotation = model.rotation;
            var foot = body ? body.footPosition : model.position;
            var bounds = original.bounds;
            // Mesh bounds more than 0.1 tall override the transform scale; a 3.7-unit-tall mesh
            // gives a scale of 2. With no body, the root stands at the bottom center of the
            // bounds.
            if (bounds.size.y > 0.1f)
            {
                scale = bounds.size.y / 1.85f; // nominal mesh height is 1.85
                if (!body) foot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            }
            var bones = original.bones;
            int pelvis = Find(bones, "pelvis", "hips"), head = Find(bones, "head");
            int leftThigh = Find(bones, "thighl", "leftupperleg"), rightThigh = Find(bones, "thighr", "rightupperleg");
            var mesh = original.sharedMesh;
            if (mesh && pelvis >= 0 && head >= 0 && leftThigh >= 0 && rightThigh >= 0)
            {
                var matrices = ReadBindposes(mesh);
                // A bone's rest position is the origin of its inverse bind pose, mapped to world
                // space through the renderer's transform.
                Vector3 Rest(int i) => original.transform.TransformPoint(matrices[i].inverse.MultiplyPoint3x4(Vector3.zero));
                int max = Mathf.Max(Mathf.Max(pelvis, head), Mathf.Max(leftThigh, rightThigh));
                // An empty bind-pose array, or indices beyond it, skips this branch and keeps the
                // bounds-based placement.
                if (max < matrices.Length)
                {
                    var vertical = Rest(head) - Rest(pelvis);
                    // The thigh-to-thigh vector is projected perpendicular to the spine, so the
                    // side axis is square to vertical before the cross product.
                    var side = Vector3.ProjectOnPlane(Rest(rightThigh) - Rest(leftThigh), vertical);
                    if (vertical.sqrMagnitude > 1e-4f && side.sqrMagnitude > 1e-5f)
                    {
                        var forward = Vector3.Cross(side, vertical).normalized;
                        int toe = Find(bones, "toel", "toesl", "toe1l", "lefttoes");
                        int footBone = Find(bones, "footl", "leftfoot");
                        var heading = toe >= 0 && toe < matrices.Length && footBone >= 0 && footBone < matrices.Length
                                      ? Rest(toe) - Rest(footBone) : model.forward;
                        // Forward is flipped when it points against the left toe direction, or
                        // against model.forward when toe bones are missing.
                        if (Vector3.Dot(forward, heading) < 0f) forward = -forward;
                        rotation = Quaternion.LookRotation(forward, vertical.normalized);
                        // Scale maps the pivot distance from Hips to Head onto the mesh's
                        // pelvis-to-head distance.
                        scale = vertical.magnitude / (pivots[2].y - pivots[0].y);
                        // The root is placed so that the scaled, rotated Hips pivot lands exactly
                        // on the mesh's pelvis.
                        foot = Rest(pelvis) - rotation * (pivots[0] * scale);
                    }
                }
            }
            Root.SetPositionAndRotation(foot, rotation);
            Root.localScale = Vector3.one * scale;
            // Parenting keeps the world pose just set, so the rig then follows the model.
            Root.SetParent(model, true);
        }

        // Unreadable mesh data yields no bind poses, so Align keeps its bounds-based placement.
        private static Matrix4x4[] ReadBindposes(Mesh mesh)
        {
            try { return mesh.bindposes ?? Array.Empty<Matrix4x4>(); }
            catch (UnityException) { return Array.Empty<Matrix4x4>(); }
        }

        private static int Find(Transform[] bones, params string[] aliases)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i]) continue;
                // Names are compared after removing dots, underscores and spaces and lowercasing,
                // so "Thigh_L" matches "thighl". The first match wins and null bones are skipped.
                var name = bones[i].name.Replace(".", "").Replace("_", "").Replace(" ", "").ToLowerInvariant();
                if (Array.IndexOf(aliases, name) >= 0) return i;
            }
            return -1;
        }
    }
}
