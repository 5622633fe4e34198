/*
 * Drives the rig's bones each frame from baked keyframe clips, which are loaded once from an
 * embedded JSON resource. The static Play, Stop and ThrowBottle calls find the component under a
 * body's model and store timed cues in fixed slots. Tick runs from LateUpdate and once at the end
 * of Bind. It picks the highest-priority live cue, or else a locomotion clip chosen from measured
 * movement, and cross-fades from the last written pose whenever the clip or cue serial changes. It
 * then passes the clip name and progress to the gear and fist-glow components. Bind must run
 * before Tick, which depends on the bone arrays, rig and helpers that Bind sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using RoR2;

namespace RiftSurvivor
{
    // Plays baked clips from the embedded motion library on the neutral rig. Timed cues (actions,
    // dash, aim, ready, hit, spawn, death) take the body; locomotion fills the time between them.
    [DisallowMultipleComponent, DefaultExecutionOrder(30_500)]
    public sealed class CuiMotion : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility fills these serializable shapes by field name, so the fields must match the
        /// keys in the embedded JSON.
        /// </summary>
        [Serializable] private sealed class Library { public Clip[] clips; }
        [Serializable] private sealed class Clip
        {
            public string name;
            public float duration;
            public bool loop;
            public Track[] tracks;
            /// <summary>
            /// Built by LoadLibrary from tracks, keyed by bone name; Tick leaves a bone untouched
            /// when the shown clip has no track for it.
            /// </summary>
            [NonSerialized] public Dictionary<string, Track> byBone;
        }
        [Serializable] private sealed class Track
        {
            public string bone;
            public Key[] keys;
            /// <summary>
            /// Tick always passes t already reduced to 0..1 of the clip, so key times are on that
            /// normalized scale. With keys at 0, 0.5 and 1 and t = 0.75, the scan stops at index 2,
            /// giving a = keys[1], b = keys[2] and u = 0.5.
            /// </summary>
            public void Sample(float t, out Quaternion rotation, out Vector3 offset)
            {
                // Stops at the first key at or after t, or at the last key; before the first key
                // both ends are keys[0], and past the last key u clamps to 1.
                int second = 0;
                while (second < keys.Length - 1 && keys[second].t < t) second++;
                Key a = keys[Mathf.Max(0, second - 1)], b = keys[second];
                // Two keys at the same time would divide by zero, so u falls back to 0 and the
                // earlier key is used.
                float u = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
                rotation = Quaternion.SlerpUnclamped(a.rotation, b.rotation, u);
                offset = Vector3.LerpUnclamped(a.offset, b.offset, u);
            }
        }
        [Serializable] private sealed class Key
        {
            public float t;
            /// <summary>
            /// r holds quaternion components in x, y, z, w order and p an optional three-value hip
            /// offset; LoadLibrary converts them once into rotation and offset.
            /// </summary>
            public float[] r;
            public float[] p;
            [NonSerialized] public Quaternion rotation;
            [NonSerialized] public Vector3 offset;
        }
        private struct Cue
        {
            public string name;
            public float start, duration;
            public int serial;
            /// <summary>
            /// Cleared slots are default structs with a null name, so they are never active.
            /// </summary>
            public bool Active(float now) => name != null && now < start + duration;
        }

        // Loaded once.
        private static Dictionary<string, Clip> library;
        private CuiRig rig;
        private CuiGear gear;
        private CuiFistGlow fistGlow;
        /// <summary>
        /// presentedBody remembers which body already got its spawn cue, so rebinding a recreated
        /// model under the same body does not replay it.
        /// </summary>
        private CharacterBody body, presentedBody, pendingBottle;
        private float bottleRelease;

        /// <summary>
        /// bones, boneNames and previousRotations are parallel arrays sharing one index per rig
        /// bone.
        /// </summary>
        private Transform[] bones;
        private string[] boneNames;
        private Quaternion[] previousRotations;
        private Transform hips;
        private Vector3 hipRest, previousHip;
        /// <summary>
        /// Last prop rotations handed to the gear, kept so that a clip change can cross-fade the
        /// props.
        /// </summary>
        private Quaternion plate = Quaternion.identity;
        private Quaternion shaker = Quaternion.identity;

        private Cue action, dash, aim, ready, spawn, hit, death;
        /// <summary>
        /// Duration of a requested ready cue that SelectCue has not yet turned into a cue; zero
        /// means none queued.
        /// </summary>
        private float queuedReady;
        /// <summary>
        /// serial increases with each new cue, so replaying the same clip name still counts as a
        /// change; shownSerial is the serial of the cue being displayed.
        /// </summary>
        private int serial, shownSerial;
        private Clip shown, locomotion;
        private float transitionStart, transitionLength;
        /// <summary>
        /// Normalized 0..1 progress through the current locomotion clip, advanced by
        /// UpdateLocomotion.
        /// </summary>
        private float locomotionTime;
        private float horizontalSpeed, airborneTime, landingUntil;
        private bool sampledPosition, wasGrounded, moving;
        private Vector3 lastWorld;
        private Quaternion previousPlate, previousShaker;
        private bool blendPlate, blendShaker;

        private bool dead;
        private float nextFlinch;
        private bool sampledHealth;
        private float lastHealth, lastMaxHealth, lastBarrier, lastHitStamp;

        /// <summary>
        /// Without a body it uses unscaled time, which keeps running when the time scale is zero.
        /// </summary>
        private float Now => body ? Time.time : Time.unscaledTime;

        private static void LoadLibrary()
        {
            // The parsed library is shared by every instance and parsed only on the first call.
            if (library != null) return;
            using var stream = typeof(CuiMotion).Assembly.GetManifestResourceStream("RiftSurvivor.motion.json")
                ?? throw new InvalidDataException("Missing embedded Cui Ge motion library.");
            using var reader = new StreamReader(stream);
            var loaded = new Dictionary<string, Clip>(StringComparer.Ordinal);
            foreach (var clip in JsonUtility.FromJson<Library>(reader.ReadToEnd()).clips)
            {
                clip.byBone = new Dictionary<string, Track>(StringComparer.Ordinal);
                foreach (var track in clip.tracks)
                {
                    foreach (var key in track.keys)
                    {
                        // Stored rotations are normalized so that slerping between keys works on
                        // unit quaternions.
                        key.rotation = new Quaternion(key.r[0], key.r[1], key.r[2], key.r[3]).normalized;
                        // A missing or malformed p leaves the offset at zero.
                        if (key.p != null && key.p.Length == 3) key.offset = new Vector3(key.p[0], key.p[1], key.p[2]);
                    }
                    // Dictionary.Add throws on a duplicate bone within a clip or a duplicate clip
                    // name, which aborts the load.
                    clip.byBone.Add(track.bone, track);
                }
                loaded.Add(clip.name, clip);
            }
            // Assigned only after every clip is converted, so a failed load leaves library null
            // and the next call tries again.
            library = loaded;
        }

        internal void Bind(CuiRig skeleton, CharacterModel model, CharacterBody character,
                           SkinnedMeshRenderer renderer)
        {
            LoadLibrary();
            // A repeat call with the same rig and body changes nothing, not even the helper
            // bindings.
            if (rig == skeleton && body == character) return;
            rig = skeleton;
            body = character;
            hips = rig.Bones["Hips"];
            hipRest = hips.localPosition;
            boneNames = new string[rig.Bones.Count];
            bones = new Transform[boneNames.Length];
            previousRotations = new Quaternion[bones.Length];
            int i = 0;
            // Fills the parallel arrays in the dictionary's enumeration order; Tick relies only on
            // the arrays agreeing with each other.
            foreach (var pair in rig.Bones) { boneNames[i] = pair.Key; bones[i++] = pair.Value; }

            gear = GetComponent<CuiGear>();
            if (!gear) gear = gameObject.AddComponent<CuiGear>();
            gear.Bind(rig, renderer, model);
            fistGlow = GetComponent<CuiFistGlow>();
            if (!fistGlow) fistGlow = gameObject.AddComponent<CuiFistGlow>();
            fistGlow.Bind(rig, renderer, model, body);
            // A throw stored by ThrowBottle is replayed only if its release time is at most 0.25 s
            // in the past. A release 0.1 s ahead keeps a 0.1 s delay, and one 0.2 s late fires at
            // once.
            if (pendingBottle && Now - bottleRelease < 0.25f) gear.Throw(pendingBottle, Mathf.Max(0f, bottleRelease - Now));
            pendingBottle = null;

            // A model can be recreated under an unchanged body; force pose and procedural props to rebind.
            shown = locomotion = null;
            // With shown null, the next Tick uses a zero-length transition and snaps straight to
            // the new pose.
            sampledPosition = sampledHealth = false;
            // The spawn cue starts only the first time a given body is presented; a null body
            // instead clears any death state.
            if (character && character != presentedBody)
            {
                presentedBody = character;
                death = default; dead = false;
                if (library.TryGetValue("spawn", out var spawnClip)) spawn = NewCue("spawn", spawnClip.duration);
            }
            else if (!character) { death = default; dead = false; }
            // With dt of zero and position sampling reset, this first Tick poses the bones without
            // changing measured speed or locomotion progress.
            Tick(0f);
        }

        private static CuiMotion Find(CharacterBody owner)
        {
            if (!owner || !owner.modelLocator || !owner.modelLocator.modelTransform) return null;
            // The search includes inactive children; a found component with no body yet adopts the
            // caller's body.
            var motion = owner.modelLocator.modelTransform.GetComponentInChildren<CuiMotion>(true);
            if (motion && !motion.body) motion.body = owner;
            return motion;
        }

        public static void Play(CharacterBody body, string cue, float duration)
        {
            var motion = Find(body);
            // Cues with zero or negative duration are ignored.
            if (motion && duration > 0f) motion.PlayCue(cue, duration);
        }

        public static void Stop(CharacterBody body, string cue)
        {
            var motion = Find(body);
            if (!motion) return;
            if (motion.aim.name == cue) motion.aim = default;
            if (motion.dash.name == cue) motion.dash = default;
            if (motion.action.name == cue) motion.action = default;
            // A ready cue sits in its own slot and may also be queued, so both are cleared.
            if (cue == "ready") { motion.queuedReady = 0f; motion.ready = default; }
        }

        // Retain the throw briefly when the gear is not bound yet, because bodies can repair models
        // between activation and Bind.
        public static void ThrowBottle(CharacterBody source, CharacterBody target, float delay)
        {
            var motion = Find(source);
            if (!motion || !target) return;
            if (motion.gear) motion.gear.Throw(target, Mathf.Max(0f, delay));
            else { motion.pendingBottle = target; motion.bottleRelease = motion.Now + delay; }
        }

        private void PlayCue(string name, float duration)
        {
            // Ready is only queued here; SelectCue decides later whether it plays.
            if (name == "ready") { queuedReady = duration; return; }
            // An aim already held is kept until Stop clears it, even if aim is requested again.
            if (name == "aim" && aim.name != null) return; // mechanics already owns the aiming contract
            // Any new cue cancels spawn and hit, and the new cue's slot replaces the previous one
            // of the same kind.
            spawn = hit = default;
            var cue = NewCue(name, duration);
            // The "charge" cue goes into the dash slot, "aim" into the aim slot, and every other
            // name into the action slot.
            if (name == "charge") dash = cue;
            else if (name == "aim") aim = cue;
            else action = cue;
            ready = default;
        }

        private Cue NewCue(string name, float duration) => new Cue
        {
            name = name,
            start = Now,
            duration = duration,
            serial = ++serial
        };

        private void LateUpdate()
        {
            if (rig == null) return;
            // Game time drives a body's animation and unscaled time drives a bodiless model,
            // matching the Now clock.
            Tick(body ? Time.deltaTime : Time.unscaledDeltaTime);
        }

        private void Tick(float dt)
        {
            float now = Now;
            var health = body ? body.healthComponent : null;
            // Whether the body is down comes from DownedRescue.IsUp; without a health component
            // the last known state is kept.
            bool deadNow = health ? !DownedRescue.IsUp(body) : dead;
            if (deadNow && !dead)
            {
                dead = true;
                ClearCues();
                // Entering death clears every cue and starts the death clip once.
                if (library.TryGetValue("death", out var deathClip)) death = NewCue("death", deathClip.duration);
            }
            // If the library has no death clip, the pose is frozen, the gear is hidden, and the
            // fist glow switches to its death state.
            if (deadNow && death.name == null)
            {
                gear.Show("", 1f, Quaternion.identity, Quaternion.identity);
                fistGlow.Show("death", 1f);
                return;
            }
            if (!deadNow)
            {
                // On revival, health and position sampling restart, so the jump in values is not
                // read as a hit or a speed spike.
                if (dead) { death = default; sampledHealth = sampledPosition = false; }
                dead = false;
                UpdateLocomotion(now, dt);
                if (body)
                {
                    var input = body.inputBank;
                    // Spawn ends when its time runs out, or as soon as the body moves, acts, aims,
                    // or any movement or skill input is pressed.
                    if (spawn.name != null && (!spawn.Active(now) || moving || action.Active(now) || dash.Active(now) || aim.name != null
                        || input && (input.moveVector.sqrMagnitude > 0.01f || input.jump.down || input.sprint.down
                        || input.skill1.down || input.skill2.down || input.skill3.down || input.skill4.down)))
                        spawn = default;
                    if (health) ObserveDamage(health, now);
                }
            }

            var cue = deadNow ? death : SelectCue(now);
            // A cue whose name has no clip in the library falls back to the locomotion clip.
            Clip clip = cue.name != null && library.TryGetValue(cue.name, out var named) ? named : locomotion;
            // Cue progress is elapsed time over duration; an action started at 10.0 s with
            // duration 0.5 gives t = 0.4 at 10.2 s.
            float t = ReferenceEquals(clip, locomotion) ? locomotionTime
                      : (now - cue.start) / Mathf.Max(0.001f, cue.duration);
            t = clip.loop ? Mathf.Repeat(t, 1f) : Mathf.Clamp01(t);

            // A new clip or a new cue serial snapshots the current pose as the blend origin, so a
            // restart fades from where the bones actually are.
            if (!ReferenceEquals(shown, clip) || shownSerial != cue.serial)
            {
                for (int i = 0; i < bones.Length; i++) previousRotations[i] = bones[i].localRotation;
                previousHip = hips.localPosition;
                previousPlate = plate;
                previousShaker = shaker;
                blendPlate = shown != null && shown.byBone.ContainsKey("Plate");
                blendShaker = shown != null && shown.byBone.ContainsKey("Shaker");
                // There is no fade right after a bind, a 0.105 s fade back to locomotion, and for
                // cues 15% of the duration capped at 0.07 s, so a 0.3 s cue fades over 0.045 s.
                transitionLength = shown == null ? 0f : cue.name == null ? 0.105f : Mathf.Min(0.07f, cue.duration * 0.15f);
                transitionStart = now;
                shown = clip;
                shownSerial = cue.serial;
            }
            // SmoothStep clamps its input, so blend stays at 1 once the transition has elapsed.
            float blend = transitionLength == 0f ? 1f
                          : Mathf.SmoothStep(0f, 1f, (now - transitionStart) / transitionLength);

            float locAmt = 0f;
            // During most cues the legs keep following locomotion, except in spawn, charge, slam
            // and slamHeavy.
            if (!deadNow && !ReferenceEquals(shown, locomotion) && shown.name != "spawn" && shown.name != "charge"
                && shown.name != "slam" && shown.name != "slamHeavy")
                locAmt = wasGrounded ? Mathf.Clamp01((horizontalSpeed - 0.25f) / 2f) : 1f;
            float locT = locAmt > 0f && locomotion.loop ? Mathf.Repeat(locomotionTime, 1f)
                         : Mathf.Clamp01(locomotionTime);

            for (int i = 0; i < bones.Length; i++)
            {
                var name = boneNames[i];
                if (!shown.byBone.TryGetValue(name, out var track)) continue;
                track.Sample(t, out var rotation, out var offset);
                // Only bones whose names end in Leg or Foot take the locomotion stride.
                if (locAmt > 0f && IsLeg(name) && locomotion.byBone.TryGetValue(name, out var stride))
                {
                    stride.Sample(locT, out var walking, out var _);
                    rotation = Quaternion.SlerpUnclamped(rotation, walking, locAmt);
                }
                bones[i].localRotation = Quaternion.SlerpUnclamped(previousRotations[i], rotation, blend);
                // Only the hips take a positional offset, applied relative to the rest position
                // captured in Bind.
                if (bones[i] == hips) hips.localPosition = Vector3.LerpUnclamped(previousHip, hipRest + offset, blend);
            }
            // Props snap unless the previous clip also animated them; otherwise the stored origin
            // would be the identity returned for a missing track.
            plate = Prop(shown, "Plate", t, previousPlate, blendPlate ? blend : 1f);
            shaker = Prop(shown, "Shaker", t, previousShaker, blendShaker ? blend : 1f);
            gear.Show(shown.name, t, plate, shaker);
            fistGlow.Show(shown.name, t);
        }

        private static bool IsLeg(string name) => name.EndsWith("Leg", StringComparison.Ordinal)
            || name.EndsWith("Foot", StringComparison.Ordinal);

        private static Quaternion Prop(Clip clip, string bone, float t, Quaternion from, float blend)
        {
            // A clip without the prop track yields identity, with no blending.
            if (!clip.byBone.TryGetValue(bone, out var track)) return Quaternion.identity;
            track.Sample(t, out var rotation, out _);
            return Quaternion.SlerpUnclamped(from, rotation, blend);
        }

        private Cue SelectCue(float now)
        {
            // Priority order: dash, action, held aim, ready, hit, spawn, and otherwise locomotion,
            // signaled by a nameless default cue.
            if (dash.Active(now)) return dash;
            if (action.Active(now)) return action;
            if (aim.name != null) return aim;
            // A queued ready is consumed only when no dash, action or aim is in force. It becomes
            // a cue only if CuiVitals.IsFull holds then, and the queue is emptied either way.
            if (queuedReady > 0f)
            {
                if (body && CuiVitals.IsFull(body)) ready = NewCue("ready", queuedReady);
                queuedReady = 0f;
            }
            // The ready cue shows only while the body stays full, so it drops out as soon as
            // vitals fall.
            if (ready.Active(now) && body && CuiVitals.IsFull(body)) return ready;
            if (hit.Active(now)) return hit;
            return spawn.Active(now) ? spawn : default;
        }

        // Lost health, plus lost barrier only when a new hit has landed, so barrier decay and
        // regeneration do not trigger a flinch.
        private void ObserveDamage(HealthComponent health, float now)
        {
            float currentHealth = health.combinedHealth, max = health.fullCombinedHealth, barrier = health.barrier;
            // When maximum health shrinks, the last health is scaled to match. For example, 80 of
            // 100 becoming a max of 50 expects 40, so the cut alone is not read as damage.
            float expectedHealth = lastMaxHealth > max && lastMaxHealth > 0f
                ? lastHealth * max / lastMaxHealth : lastHealth;
            float damage = Mathf.Min(expectedHealth, max) - currentHealth;
            float stamp = health.lastHitTime.t;
            // Barrier loss counts only when lastHitTime has advanced since the previous sample.
            if (stamp > lastHitStamp) damage += Mathf.Max(0f, lastBarrier - barrier);
            // Flinches need a prior sample, a 0.32 s gap since the last one, and damage of at
            // least 1 or 0.8% of max (4 at 500 max). They never interrupt an action, dash, aim, or
            // an active or queued ready.
            if (sampledHealth && now >= nextFlinch && damage >= Mathf.Max(1f, max * 0.008f)
                && !action.Active(now) && !dash.Active(now) && aim.name == null && !ready.Active(now)
                && queuedReady <= 0f && library.TryGetValue("hit", out var clip))
            {
                hit = NewCue("hit", clip.duration);
                spawn = default;
                nextFlinch = now + 0.32f;
            }
            // Each sample is recorded whether or not it flinched, so healing or negative damage
            // just sets a new baseline.
            sampledHealth = true; lastHealth = currentHealth; lastMaxHealth = max; lastBarrier = barrier;
            lastHitStamp = stamp;
        }

        private void UpdateLocomotion(float now, float dt)
        {
            // With no body, the model plays the lobby clip.
            string next = "lobby";
            if (body)
            {
                var motor = body.characterMotor;
                var world = body.transform.position;
                bool grounded = !motor || motor.isGrounded;
                if (sampledPosition && dt > 0f)
                {
                    var delta = world - lastWorld; delta.y = 0f;
                    float speed = delta.magnitude / dt;
                    // For a body this client has authority over, speed comes from the motor's
                    // horizontal velocity instead of frame-to-frame displacement.
                    if (body.hasEffectiveAuthority && motor)
                    {
                        var velocity = motor.velocity;
                        speed = new Vector2(velocity.x, velocity.z).magnitude;
                    }
                    else if (delta.sqrMagnitude > 9f) speed = 0f; // transform anchor, not authority
                    // Exponential smoothing at 12 per second; at dt = 1/60 each frame moves about
                    // 18% of the way to the new speed.
                    horizontalSpeed = Mathf.Lerp(horizontalSpeed, speed, 1f - Mathf.Exp(-12f * dt));
                    if (!grounded) airborneTime += dt;
                    else
                    {
                        // Tiny terrain hops should not punch the body each time the motor bounces.
                        if (!wasGrounded)
                        {
                            // Landing plays the land clip for its full duration only after at
                            // least 0.1 s airborne.
                            if (airborneTime >= 0.1f) landingUntil = now + library["land"].duration;
                            airborneTime = 0f;
                        }
                    }
                }
                sampledPosition = true; lastWorld = world; wasGrounded = grounded;
                // Hysteresis: movement starts above 0.6 and stops only below 0.32, which prevents
                // flicker between run and idle near one threshold.
                moving = horizontalSpeed > (moving ? 0.32f : 0.6f);
                // Priority is air, then land while the landing window lasts, then run, then idle.
                next = !grounded ? "air" : now < landingUntil ? "land" : moving ? "run" : "idle";
            }
            var selected = library[next];
            // A newly chosen locomotion clip starts from zero and does not advance on its first
            // frame.
            if (!ReferenceEquals(locomotion, selected)) { locomotion = selected; locomotionTime = 0f; return; }
            // Run playback scales with speed over 7, clamped to 0.45 to 2.75, so a speed of 3.5
            // plays at half rate.
            float rate = next == "run" ? Mathf.Clamp(horizontalSpeed / 7f, 0.45f, 2.75f) : 1f;
            // Dividing by the clip duration keeps locomotionTime normalized; non-looping clips
            // hold at 1.
            locomotionTime += dt * rate / selected.duration;
            if (selected.loop) locomotionTime = Mathf.Repeat(locomotionTime, 1f);
            else locomotionTime = Mathf.Min(locomotionTime, 1f);
        }

        private void ClearCues()
        {
            action = dash = aim = ready = spawn = hit = default;
            // A pending bottle throw is discarded along with the cues.
            queuedReady = 0f; pendingBottle = null;
        }

        private void OnDisable()
        {
            ClearCues();
            if (gear) gear.Show("", 1f, Quaternion.identity, Quaternion.identity);
            if (fistGlow) fistGlow.Show("", 1f);
            sampledPosition = sampledHealth = moving = false;
            horizontalSpeed = airborneTime = landingUntil = 0f;
            // Clearing the shown and locomotion clips makes the next Tick after re-enabling snap
            // to its pose without a fade.
            shown = locomotion = null;
        }
    }
}
