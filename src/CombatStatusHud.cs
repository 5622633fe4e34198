/*
 * Server-side countdown deadlines become hidden buff stacks, and clients draw those stacks as text
 * badges above skill icons. Storm and Replay record absolute deadlines. FixedUpdate on the server
 * turns each deadline into a stack count in tenths of a second, so the value reaches every client
 * through the body's buffs. LateUpdate on a client walks each HUD that targets this body and
 * labels that body's skill icons with Status text. It then destroys any badge that was not
 * refreshed in that pass. Register must run first, because Publish uses the buff definitions it
 * creates.
 */
using R2API;

using RoR2;
using RoR2.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RiftSurvivor {
    /// <summary>Publishes finite countdowns as hidden buff stacks; the roster HUD draws them locally.</summary>
    public sealed class CombatStatusHud : MonoBehaviour {
        /// <summary>
        /// Created by Register. Every Publish call reads their buffIndex, so they must exist before
        /// any body reaches FixedUpdate on the server.
        /// </summary>
        static BuffDef stormClock, replayClock;
        /// <summary>
        /// A single font is shared by every badge and is created on the first LabelFont call.
        /// </summary>
        static Font font;
        CharacterBody body;
        /// <summary>
        /// stormEnds and replayEnds are absolute Time.fixedTime deadlines, and 0 means none.
        /// nextPublish and nextDraw throttle the server and client loops to roughly ten passes a
        /// second, on fixed and unscaled time respectively.
        /// </summary>
        float stormEnds, replayEnds, nextPublish, nextDraw;
        readonly Dictionary<SkillIcon, Text> badges = new();
        /// <summary>
        /// visibleIcons and staleIcons are scratch collections. They are cleared and refilled on
        /// each draw pass instead of being allocated anew.
        /// </summary>
        readonly HashSet<SkillIcon> visibleIcons = new();
        readonly List<SkillIcon> staleIcons = new();

        internal static void Register() {
            stormClock = Clock("JieStormRemaining");
            replayClock = Clock("XiaoheiReplayRemaining");
            // A body carrying any of the four combat components gets this component at start.
            // Other bodies only get it if Storm or Replay is called for them.
            CharacterBody.onBodyStartGlobal += body => {
                if (body.GetComponent<JieSwords>() || body.GetComponent<XiaoheiCombat>() ||
                    body.GetComponent<CuiVitals>() || body.GetComponent<WeiVitals>()) Ensure(body); };
        }
        static BuffDef Clock(string name) {
            var definition = ScriptableObject.CreateInstance<BuffDef>();
            definition.name = name;
            // canStack lets the stack count carry the tenths value, and isHidden keeps these
            // counters out of the visible buff row.
            definition.canStack = definition.isHidden = definition.ignoreGrowthNectar = true;
            if (!ContentAddition.AddBuffDef(definition)) throw new System.InvalidOperationException(name);
            return definition; }
        /// <summary>
        /// Reuses the body's existing component, so each body holds at most one and both deadlines
        /// live on it.
        /// </summary>
        static CombatStatusHud Ensure(CharacterBody owner) =>
            owner.GetComponent<CombatStatusHud>() ?? owner.gameObject.AddComponent<CombatStatusHud>();
        internal static void Storm(CharacterBody owner) => Ensure(owner).stormEnds = Time.fixedTime + JieGoldVolley.Duration;
        internal static void Replay(CharacterBody owner) => Ensure(owner).replayEnds = Time.fixedTime + XiaoheiReplaySentry.Duration;

        void Awake() => body = GetComponent<CharacterBody>();
        void FixedUpdate() {
            // Only the server writes buff counts. Clients see the replicated counts and never run
            // this path.
            if (!NetworkServer.active || Time.fixedTime < nextPublish || !body) return;
            nextPublish = Time.fixedTime + 0.1f;
            // A body that DownedRescue reports as not up publishes zero for both clocks. Its
            // countdowns vanish while the stored deadlines are kept.
            bool isUp = DownedRescue.IsUp(body);
            Publish(stormClock, isUp ? stormEnds : 0f);
            Publish(replayClock, isUp ? replayEnds : 0f);
        }
        void Publish(BuffDef buff, float ends) {
            // For example, a deadline 2.34 s away gives 23.4, which rounds up to 24 stacks and
            // reads back as 2.4 s. A passed or unset deadline clamps to 0, and anything beyond 6 s
            // clamps to 60.
            int tenths = Mathf.Clamp(Mathf.CeilToInt((ends - Time.fixedTime) * 10f), 0, 60);
            // Writes only when the count differs, so a steady value causes no buff update each
            // pass.
            if (body.GetBuffCount(buff) != tenths) body.SetBuffCount(buff.buffIndex, tenths); }

        void LateUpdate() {
            // The roster is a client HUD. Dedicated servers and headless tests have no Graphic to own.
            if (!NetworkClient.active || !body || Time.unscaledTime < nextDraw) return;
            // Unscaled time keeps badges refreshing when the game's time scale is changed.
            nextDraw = Time.unscaledTime + 0.1f;
            visibleIcons.Clear();
            // A dead body marks no icon visible, so the sweep below removes all of its badges.
            bool bodyAlive = body.healthComponent && body.healthComponent.alive;
            foreach (var hud in HUD.instancesList) {
                if (!hud || hud.targetBodyObject != gameObject) continue;
                // Passing true also finds inactive icons under the HUD.
                if (bodyAlive) foreach (var icon in hud.GetComponentsInChildren<SkillIcon>(true)) {
                    if (!icon || !icon.targetSkill || icon.targetSkill.characterBody != body) continue;
                    string status = Status(icon.targetSkill);
                    if (string.IsNullOrEmpty(status)) continue;
                    // A missing entry, or a label Unity has already destroyed, gets a new badge.
                    // CreateBadge can return null, which is stored and retried on the next pass.
                    if (!badges.TryGetValue(icon, out var label) || !label) badges[icon] = label = CreateBadge(icon);
                    if (!label) continue;
                    label.text = status;
                    visibleIcons.Add(icon);
                }
            }
            staleIcons.Clear();
            // Any badge not refreshed in this pass is destroyed. Its keys are gathered first
            // because the dictionary cannot be modified while it is being enumerated.
            foreach (var entry in badges) if (!visibleIcons.Contains(entry.Key)) {
                    if (entry.Value) Object.Destroy(entry.Value.gameObject);
                    staleIcons.Add(entry.Key);
                }
            foreach (var icon in staleIcons) badges.Remove(icon);
        }

        /// <summary>
        /// Picks a branch by which combat component the body carries, tested in this order, so only
        /// the first match applies. It returns null for skills that have no status.
        /// </summary>
        string Status(GenericSkill skill) {
            var locator = body.skillLocator;
            if (!locator) return null;
            if (body.GetComponent<JieSwords>()) {
                if (skill == locator.secondary) return $"插剑 {JieSwords.Count(skill)}/9";
                if (skill == locator.utility && JieFlight.IsRiding(body)) return "御剑中";
                // Reads the replicated stack count rather than stormEnds, because on a client only
                // the buff carries the server's value. 24 stacks shows 2.4 s.
                float storm = body.GetBuffCount(stormClock) * 0.1f;
                if (skill == locator.special && storm > 0f) return $"施放 {storm:0.0}s";
            } else if (body.GetComponent<XiaoheiCombat>()) {
                if (skill == locator.primary) return $"连中 {XiaoheiCombat.HitProgress(body)}/3";
                if (skill == locator.special) {
                    float replay = body.GetBuffCount(replayClock) * 0.1f;
                    // The replay countdown is added as a second line only while its stack count is
                    // positive.
                    return $"高光 {XiaoheiCombat.Highlights(body)}/3" + (replay > 0f ? $"\n分身 {replay:0.0}s" : "");
                }
                var blink = body.GetComponent<XiaoheiBlink>();
                if (skill == locator.utility && blink && blink.HasOrigin) return $"回位 {blink.OriginRemaining:0.0}s";
            } else if (body.GetComponent<CuiVitals>()) {
                if (skill == locator.primary) return $"护盾 {body.healthComponent.barrier:0}/{body.healthComponent.fullBarrier:0}";
                if (skill == locator.utility) {
                    // Shows the hold time only while the "Body" state machine is currently in
                    // CuiChargeWindup.
                    var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                    if (machine && machine.state is CuiChargeWindup windup) return $"蓄力 {windup.HeldSeconds:0.0}/2s";
                }
                if (skill == locator.secondary || skill == locator.special)
                    return $"泵感 {CuiVitals.PumpCount(body)}/6" + (CuiVitals.IsFull(body) ? "\n强化就绪" : "");
            } else if (body.GetComponent<WeiVitals>() && skill == locator.primary) return $"燃脂 {WeiVitals.Stacks(body)}/3";
            return null;
        }

        /// <summary>
        /// Caches a dynamic font that tries the listed OS fonts in order at size 14.
        /// </summary>
        internal static Font LabelFont() => font ? font : (font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial" }, 14));
        static Text CreateBadge(SkillIcon icon) {
            // An icon without an image gets no badge, and the caller stores the null.
            if (!icon.iconImage) return null;
            var root = new GameObject("RosterSkillStatus", typeof(RectTransform), typeof(Text), typeof(Outline));
            root.transform.SetParent(icon.iconImage.transform, false);
            var rect = (RectTransform)root.transform;
            // Anchors stretch across the icon's top edge with the pivot at the bottom. The label
            // therefore sits 4 units above the icon, 32 units tall and as wide as the icon.
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 4f); rect.sizeDelta = new Vector2(0f, 32f);
            var text = root.GetComponent<Text>(); text.font = LabelFont(); text.fontSize = 14;
            text.resizeTextForBestFit = true; text.resizeTextMinSize = 9; text.resizeTextMaxSize = 14;
            text.supportRichText = false; text.color = new(.75f, 1f, .92f);
            // raycastTarget is off so the label does not take pointer events meant for the HUD.
            text.alignment = TextAnchor.LowerCenter; text.raycastTarget = false;
            root.GetComponent<Outline>().effectColor = new Color(0f, 0f, 0f, .9f); return text; }
        /// <summary>
        /// Badges are parented under HUD icons, not under this body, so they would outlive it
        /// unless destroyed here.
        /// </summary>
        void OnDestroy() {
            foreach (var label in badges.Values) if (label) Object.Destroy(label.gameObject);
            badges.Clear();
        }
    }
}
