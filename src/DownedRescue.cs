/*
 * Turns a player's lethal hit into a downed state, then runs the revive-or-bleed-out cycle around
 * it. Register installs every hook once. A per-fixed-update pass adds this component to each
 * player body, GuardHit intercepts damage on the server, and further hooks slow movement and block
 * actions whenever IsDowned reads true. On the server, FixedUpdate drives ServerTick, which ticks
 * a RescueClock with the count of nearby standing players and ends in Revive or BleedOut, while
 * Publish mirrors the clock into two buff counts. Clients read only those counts in LateUpdate to
 * draw the ring and per-HUD labels, and the owning client's AuthorityTick interrupts states and
 * suppresses sprint and jumps.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RiftSurvivor
{
    // A lethal hit puts a player down at 1 HP instead of killing them, as long as another player is still up (at most 3 times per body).
    // Standing teammates within 8m advance the server's rescue clock. A full clock revives at 40% health with a short grace window.
    // An empty clock bleeds out through the normal kill path. While down the player crawls at 0.15 speed with no skills, equipment or interaction.
    // Countdown and progress reach clients as two hidden buff counts on the downed body. Every client draws the ring and labels from them.
    [DisallowMultipleComponent]
    public sealed class DownedRescue : MonoBehaviour
    {
        /// <summary>
        /// Range is both the rescuer search radius (squared in CountRescuers) and the radius of the
        /// drawn ring, so changing it moves the rule and the visual together.
        /// </summary>
        internal const float Range = 8f;
        internal const float ReviveHealth = 0.4f;
        internal const float ReviveGrace = 2f;
        internal const float CrawlSpeed = 0.15f;
        /// <summary>
        /// After a NonLethal hit that would have killed, the body is left at about 1 HP. A
        /// combinedHealth at or below 1.01 marks that case; any higher result was an ordinary hit.
        /// </summary>
        const float LethalHealth = 1.01f;
        /// <summary>
        /// Buff counts are rewritten at most once per 0.1s of fixed time while the clock runs.
        /// </summary>
        const float PublishInterval = 0.1f;
        const float TextInterval = 0.1f;
        /// <summary>
        /// For 1s after BleedOut, GuardHit passes every hit straight through, so the Suicide kill
        /// and any follow-up damage are not intercepted again.
        /// </summary>
        const float DeathWindow = 1f;
        const int RingSegments = 64;

        /// <summary>
        /// The seconds count doubles as the downed flag: IsDowned tests it for a value above zero,
        /// and Publish clamps it to at least 1 while downed.
        /// </summary>
        static BuffDef secondsBuff;
        /// <summary>
        /// Progress is published as a whole percent, 0 to 100, and divided by 100 again on clients.
        /// </summary>
        static BuffDef progressBuff;
        static Material ringMaterial;
        static readonly Color DownedColor = new(1f, 0.28f, 0.22f);
        static readonly Color RevivedColor = new(0.35f, 1f, 0.55f);

        /// <summary>
        /// One label per HUD; an entry whose Text was destroyed is recreated in LateUpdate.
        /// </summary>
        readonly Dictionary<HUD, Text> labels = new();
        CharacterBody body;
        HealthComponent health;
        LineRenderer ring;
        RescueClock clock;
        GameObject lastAttacker;
        GameObject lastInflictor;
        /// <summary>
        /// Counts downings over this component's lifetime; only EnterDowned changes it, and
        /// CanGoDown compares it with RescueClock.MaxDowns.
        /// </summary>
        int downs;
        bool downed;
        /// <summary>
        /// Set on the first authority tick of a downing so running states are forced to main only
        /// once.
        /// </summary>
        bool interruptedAuthority;
        float graceEnds;
        float deathEnds;
        float nextPublish;
        float nextText;

        /// <summary>
        /// Each call adds another set of hooks and buff definitions, so this runs once before any
        /// body needs the component.
        /// </summary>
        internal static void Register()
        {
            secondsBuff = HiddenCount("DownedRescueSeconds");
            progressBuff = HiddenCount("DownedRescueProgress");
            SurvivorLanguage.Add("RIFT_DOWNED", "{0} is down! Get close to revive them.", "{0} 倒地了！靠近 8 米内救援。", "{0} 倒地了！靠近 8 公尺內救援。");
            SurvivorLanguage.Add("RIFT_REVIVED", "{0} is back on their feet.", "{0} 被拉起来了。", "{0} 被拉起來了。");
            // Running every fixed update lets bodies that appear later, including respawned ones,
            // pick up the component without a spawn hook.
            RoR2Application.onFixedUpdate += AttachToPlayers;
            On.RoR2.HealthComponent.TakeDamageProcess += GuardHit;
            On.RoR2.CharacterBody.RecalculateStats += (orig, owner) =>
            {
                // The multiplier is applied after the original recalculation, so it scales the
                // final speed, e.g. 7 × 0.15 = 1.05.
                orig(owner);
                if (IsDowned(owner))
                    owner.moveSpeed *= CrawlSpeed;
            };
            // No skill activation, equipment or interaction while downed.
            On.RoR2.GenericSkill.CanExecute += (orig, self) => !IsDowned(self.characterBody) && orig(self);
            // Direct execution is guarded too, not just the readiness check; IsDowned is tested
            // first, so orig is skipped for a downed body.
            On.RoR2.GenericSkill.ExecuteIfReady += (orig, self) => !IsDowned(self.characterBody) && orig(self);
            On.RoR2.EquipmentSlot.ExecuteIfReady += (orig, self) => !IsDowned(self.characterBody) && orig(self);
            On.RoR2.Interactor.PerformInteraction += (orig, self, target) =>
            {
                // A body lookup that finds nothing makes IsDowned false, so interactors without a
                // CharacterBody behave normally.
                if (!IsDowned(self.GetComponent<CharacterBody>())) orig(self, target);
            };
        }

        /// <summary>
        /// A stackable hidden buff used only as a networked integer on the body.
        /// </summary>
        static BuffDef HiddenCount(string name)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.canStack = buff.isHidden = buff.ignoreGrowthNectar = true;
            // A failed registration throws here and stops Register before any hook is installed.
            if (!ContentAddition.AddBuffDef(buff))
                throw new InvalidOperationException(name);
            return buff;
        }

        internal static bool IsDowned(CharacterBody target) =>
            target && secondsBuff && target.GetBuffCount(secondsBuff) > 0;

        internal static bool IsUp(CharacterBody target) =>
            target && target.healthComponent && target.healthComponent.alive && !IsDowned(target);

        // Server only: a standing caster feeds the rescue clock of every downed player.
        internal static void ApplySupply(CharacterBody caster, float amount)
        {
            // The amount goes unchanged to every downed player's clock; the caster's distance to
            // them is not checked.
            if (!NetworkServer.active || !IsUp(caster)) return;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody target = player.master ? player.master.GetBody() : null;
                DownedRescue rescue = target ? target.GetComponent<DownedRescue>() : null;
                if (rescue && rescue.downed)
                    rescue.clock.Supply(amount);
            }
        }

        static void AttachToPlayers()
        {
            if (!Run.instance) return;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody target = player.master ? player.master.GetBody() : null;
                if (target && !target.GetComponent<DownedRescue>())
                    target.gameObject.AddComponent<DownedRescue>();
            }
        }

        static void GuardHit(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo info)
        {
            // The component is looked up only on the server with valid damage info; on clients, or
            // for bodies without the component, damage flows unchanged.
            DownedRescue rescue = NetworkServer.active && info != null && self.body ? self.body.GetComponent<DownedRescue>() : null;
            if (!rescue || Time.fixedTime < rescue.deathEnds)
            {
                orig(self, info);
                return;
            }
            // Downed bodies and bodies in revive grace reject the hit outright and orig is never
            // called.
            if (rescue.downed || Time.fixedTime < rescue.graceEnds)
            {
                info.rejected = true;
                return;
            }
            // A body that is already dead is never downed. CanGoDown also needs downings left and
            // another player standing or about to respawn.
            bool canGoDown = self.alive && rescue.CanGoDown();
            // NonLethal is added only when going down is possible, so the last standing player, or
            // one out of downings, takes the hit normally.
            if (canGoDown)
                info.damageType |= DamageType.NonLethal;
            orig(self, info);
            if (!canGoDown) return;
            if (!self.alive)
            {
                Debug.LogWarning("[DownedRescue] NonLethal did not stop a lethal hit; the player died normally.");
                return;
            }
            // Only a hit that left the body at the NonLethal floor downs the player; otherwise it
            // stays a plain hit.
            if (self.combinedHealth <= LethalHealth)
                rescue.EnterDowned(info);
        }

        void Awake()
        {
            // Both references are cached once; FixedUpdate does nothing while either is missing.
            body = GetComponent<CharacterBody>();
            health = body ? body.healthComponent : null;
        }

        bool CanGoDown() => downs < RescueClock.MaxDowns && AnyoneElseUp();

        bool AnyoneElseUp()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player.master;
                if (!master) continue;
                CharacterBody other = master.GetBody();
                if (other == body) continue;
                // A teammate waiting on an extra-life respawn counts as up, so the downed player
                // is not bled out while that respawn is pending.
                if (IsUp(other) || master.IsExtraLifePendingServer())
                    return true;
            }
            return false;
        }

        int CountRescuers()
        {
            int count = 0;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody other = player.master ? player.master.GetBody() : null;
                // Compares squared distances: 8m gives 64, so a teammate 6m by 5m away (61)
                // counts, while one 6m by 6m away (72) does not.
                if (other != body && IsUp(other) && (other.corePosition - body.corePosition).sqrMagnitude <= Range * Range)
                    count++;
            }
            return count;
        }

        void EnterDowned(DamageInfo info)
        {
            downs++;
            downed = true;
            // The new downing count goes to the clock, so later downings can start differently.
            clock = RescueClock.Start(downs);
            // Attacker and inflictor are kept so a later bleed-out credits the hit that downed the
            // player.
            lastAttacker = info.attacker;
            lastInflictor = info.inflictor;
            // Resetting the throttle makes Publish write at once, so IsDowned turns true on every
            // client immediately.
            nextPublish = 0f;
            Publish();
            Announce("RIFT_DOWNED");
        }

        void FixedUpdate()
        {
            if (!body || !health) return;
            // On a host, both the server and the authority tick can run in the same frame.
            if (NetworkServer.active && downed)
                ServerTick();
            if (body.hasEffectiveAuthority)
                AuthorityTick();
        }

        void ServerTick()
        {
            // If the body died some other way, the flags are cleared so stale buff counts don't
            // keep it marked as downed.
            if (!health.alive)
            {
                ClearDowned();
                return;
            }
            // With no one else standing or respawning, the player bleeds out at once, whatever the
            // clock shows.
            if (!AnyoneElseUp())
            {
                BleedOut();
                return;
            }
            RescueStep step = clock.Tick(Time.fixedDeltaTime, CountRescuers());
            if (step == RescueStep.Rescued)
            {
                Revive();
                return;
            }
            if (step == RescueStep.BledOut)
            {
                BleedOut();
                return;
            }
            Publish();
        }

        void Publish()
        {
            if (Time.fixedTime < nextPublish) return;
            nextPublish = Time.fixedTime + PublishInterval;
            // Ceil keeps the count at 1 until the clock ends, e.g. 0.2s left gives 1 and 12.3s
            // gives 13. A count of 0 would read as not downed.
            SetCount(secondsBuff, Mathf.Clamp(Mathf.CeilToInt(clock.Remaining), 1, 30));
            // Progress 0.456 publishes 45.
            SetCount(progressBuff, Mathf.Clamp(Mathf.FloorToInt(clock.Progress * 100f), 0, 100));
        }

        void SetCount(BuffDef buff, int count)
        {
            // Writes only on change, so an unchanged value is not set again.
            if (body.GetBuffCount(buff) != count)
                body.SetBuffCount(buff.buffIndex, count);
        }

        void ClearDowned()
        {
            downed = false;
            SetCount(secondsBuff, 0);
            SetCount(progressBuff, 0);
        }

        void Revive()
        {
            ClearDowned();
            // Grace starts before health is restored, so GuardHit rejects every hit for the next
            // 2s.
            graceEnds = Time.fixedTime + ReviveGrace;
            // Raises health to 40% but never lowers it, e.g. with 200 full health a body at 1 HP
            // gets 80.
            health.Networkhealth = Mathf.Max(health.health, health.fullHealth * ReviveHealth);
            health.ForceShieldRegen();
            SkillSpectacle.Emit(SpectacleKind.Supply, body.corePosition, Vector3.up, 2.5f, 0);
            Announce("RIFT_REVIVED");
        }

        void BleedOut()
        {
            ClearDowned();
            // Flags are cleared first so GuardHit doesn't treat the Suicide as a downed hit; the
            // death window then lets it through.
            deathEnds = Time.fixedTime + DeathWindow;
            health.Suicide(lastAttacker, lastInflictor, DamageType.Generic);
        }

        /// <summary>
        /// Broadcasts the localized token with the player's name as its only parameter.
        /// </summary>
        void Announce(string token) => Chat.SendBroadcastChat(new Chat.SimpleChatMessage
        {
            baseToken = token,
            paramTokens = new[] { body.GetUserName() }
        });

        // On the owning client: drop any running skill state once, then no sprinting and no jumps while down.
        void AuthorityTick()
        {
            // Resetting the flag whenever not downed lets the next downing interrupt states again.
            if (!IsDowned(body))
            {
                interruptedAuthority = false;
                return;
            }
            if (!interruptedAuthority)
            {
                interruptedAuthority = true;
                foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                    if (machine.state != null && !machine.IsInMainState())
                        machine.SetNextStateToMain();
            }
            body.isSprinting = false;
            if (body.characterMotor)
                body.characterMotor.jumpCount = body.maxJumpCount;
        }

        void LateUpdate()
        {
            // Reads only replicated buff counts, so hosts and remote clients draw the same ring
            // and labels.
            if (!NetworkClient.active || !body) return;
            bool show = health && health.alive && IsDowned(body);
            float progress = show ? body.GetBuffCount(progressBuff) * 0.01f : 0f;
            UpdateRing(show, progress);
            if (!show)
            {
                ClearLabels();
                return;
            }
            // Labels are repositioned every frame, but their text is rebuilt only every 0.1s of
            // unscaled time or when just created.
            bool refreshText = Time.unscaledTime >= nextText;
            if (refreshText)
                nextText = Time.unscaledTime + TextInterval;

            foreach (HUD hud in HUD.instancesList)
            {
                Camera view = hud && hud.cameraRigController ? hud.cameraRigController.sceneCam : null;
                if (!view || !hud.mainContainer)
                    continue;
                // A label is made when the HUD has none yet or its Text was destroyed.
                bool created = !labels.TryGetValue(hud, out Text label) || !label;
                if (created)
                    labels[hud] = label = CreateLabel(hud.mainContainer.transform);

                Place(label, view);
                if (refreshText || created)
                    Describe(label, hud, view, progress);
            }
        }

        // Two lines: countdown or rescue progress, then who and how far (the downed player sees a hint instead).
        void Describe(Text label, HUD hud, Camera view, float progress)
        {
            // Once any progress arrives the label shows percent; otherwise it shows the remaining
            // seconds from the buff count.
            string state = progress > 0f
                ? string.Format("救援中 {0:0}%", progress * 100f)
                : string.Format("倒地 {0}s", body.GetBuffCount(secondsBuff));
            // The downed player's own HUD shows a fixed hint; other HUDs show the name and
            // distance from their camera.
            string who = hud.targetBodyObject == gameObject
                ? "等待队友靠近"
                : string.Format("{0} · {1:0} 米", body.GetUserName(), Vector3.Distance(view.transform.position, body.corePosition));
            label.text = state + "\n" + who;
            // The colour slides from red toward green with progress; at 0.5 it sits halfway.
            label.color = Color.Lerp(DownedColor, RevivedColor, progress);
        }

        // Off-screen or behind the camera, the label is pinned to the screen edge in the body's direction.
        void Place(Text label, Camera view)
        {
            // Aims 2m above the body's core.
            Vector3 viewport = view.WorldToViewportPoint(body.corePosition + Vector3.up * 2f);
            Vector2 offset = new(viewport.x - 0.5f, viewport.y - 0.5f);
            // A point behind the camera projects mirrored, so the offset is flipped to point
            // toward the body.
            if (viewport.z < 0f)
                offset = -offset;
            float extent = Mathf.Max(Mathf.Abs(offset.x), Mathf.Abs(offset.y));
            if (extent > 0.44f || viewport.z < 0f)
                offset *= 0.44f / Mathf.Max(extent, 0.001f);
            Vector2 anchor = new Vector2(0.5f, 0.5f) + offset;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = Vector2.zero;
        }

        static Text CreateLabel(Transform parent)
        {
            GameObject go = new("DownedRescueLabel", typeof(RectTransform), typeof(Text), typeof(Outline));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 240×52 box fits the two lines; raycastTarget off keeps the label from
            // catching pointer input.
            rect.sizeDelta = new Vector2(240f, 52f);

            Text label = go.GetComponent<Text>();
            label.font = CombatStatusHud.LabelFont();
            label.fontSize = 18;
            label.supportRichText = false;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            go.GetComponent<Outline>().effectColor = new(0f, 0f, 0f, 0.9f);
            return label;
        }

        void ClearLabels()
        {
            // Labels live under HUD containers, not under this object, so they are destroyed
            // explicitly.
            if (labels.Count == 0) return;
            foreach (Text label in labels.Values)
                if (label)
                    Destroy(label.gameObject);
            labels.Clear();
        }

        void UpdateRing(bool show, float progress)
        {
            if (!show)
            {
                if (ring)
                    ring.enabled = false;
                return;
            }
            if (!ring)
                ring = CreateRing();
            ring.enabled = true;
            // Identity rotation keeps the ring flat whatever way the body faces; it sits 0.15m
            // above the feet.
            ring.transform.SetPositionAndRotation(body.footPosition + Vector3.up * 0.15f, Quaternion.identity);
            ring.startColor = ring.endColor = Color.Lerp(DownedColor, RevivedColor, progress);
        }

        LineRenderer CreateRing()
        {
            if (!ringMaterial)
                ringMaterial = CombatVisuals.Stroke("DownedRescueRing");
            GameObject go = new("DownedRescueRing");
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = ringMaterial;
            // Points are in local space, so the ring moves with its transform without rewriting
            // positions.
            line.useWorldSpace = false;
            line.loop = true;
            line.widthMultiplier = 0.22f;
            line.positionCount = RingSegments;
            for (int index = 0; index < RingSegments; index++)
            {
                // 64 evenly spaced points about 0.098 rad apart, with loop closing the last gap.
                float angle = index * Mathf.PI * 2f / RingSegments;
                line.SetPosition(index, new Vector3(Mathf.Cos(angle) * Range, 0f, Mathf.Sin(angle) * Range));
            }
            return line;
        }

        void OnDestroy()
        {
            // The ring is a child and is destroyed with this object; the HUD labels are not, hence
            // this call.
            ClearLabels();
        }
    }
}
