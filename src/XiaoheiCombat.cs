/*
 * Registers the pistol, seeker and mark content, and tracks one body's hit streak, highlight
 * stacks and cup bond line. Primary results feed the streak, and a rewarded streak adds a
 * highlight and shortens the blink recharge. The hit count is mirrored into a progress buff.
 * Seeker hits record repairs, refresh the victim's XiaoheiMarks, apply a 5 s mark and broadcast a
 * notice, while each client draws a local overlay when a mark first appears. A server cup grants a
 * highlight and a blink charge, and flags the next shot so that a miss gets a chat line.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RiftSurvivor {
  /// <summary>Pistol combo identity; the prefab owns replication state.</summary>
  [DisallowMultipleComponent]
  public sealed class XiaoheiCombat : MonoBehaviour {
    private static BuffDef highlight, marked, hitProgress;
    private static GameObject markNotice;
    internal static GameObject PistolTracer, ReplayTracer;
    internal static GameObject Impact, SeekerEffect, MuzzleFlash;
    private CharacterBody body;
    private readonly XiaoheiStreak streak = new XiaoheiStreak();
    /// <summary>
    /// Set by OnCup and cleared by ConsumeCupLine.
    /// </summary>
    private bool nextShotAfterCup;
    private RemoteCadence remotePrimary;

    internal static int Highlights(CharacterBody body) {
      return body && highlight ? body.GetBuffCount(highlight) : 0;
    }
    internal static int HitProgress(CharacterBody body) {
      return body && hitProgress ? body.GetBuffCount(hitProgress) : 0;
    }

    internal static void Register() {
      XiaoheiReplaySentry.Register();
      highlight = RegisterBuff("XiaoheiHighlight", "xh-highlight",
        new Color(.32f, 1f, .88f), true);
      marked = RegisterBuff("XiaoheiMarked", "xh-seeker",
        new Color(1f, .53f, .23f), false);
      hitProgress = RegisterBuff("XiaoheiHitProgress", "xh-pistol",
        new Color(.32f, 1f, .88f), true);
      // Only the progress buff ignores growth nectar; marked is a non-stacking debuff because
      // RegisterBuff ties stacking to positive.
      hitProgress.ignoreGrowthNectar = true;
      PistolTracer = XiaoheiShotVisual.Prefab("XiaoheiPistolStreak",
        XiaoheiShotKind.Pistol);
      ReplayTracer = XiaoheiShotVisual.Prefab("XiaoheiReplayStreak",
        XiaoheiShotKind.Replay);
      Impact = Load("Common/VFX/OmniImpactVFX");
      SeekerEffect = XiaoheiShotVisual.Prefab("XiaoheiAmberRound",
        XiaoheiShotKind.Seeker);
      MuzzleFlash = Load("Common/VFX/Muzzleflash1");
      markNotice = CombatVisuals.EffectPrefab("XiaoheiMarkNotice");
      markNotice.AddComponent<EffectComponent>();
      var attributes = markNotice.AddComponent<VFXAttributes>();
      // The notice is never pooled and carries Always priority.
      attributes.DoNotPool = true;
      attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
      markNotice.AddComponent<XiaoheiMarkNotice>();
      if (!R2API.ContentAddition.AddEffect(markNotice))
        throw new InvalidOperationException("Cannot register XiaoheiMarkNotice");

      // The overlay is client-local, including authoritative damage effects.
      // The global start event also covers a mark that pre-exists at join.
      CharacterBody.onBodyStartGlobal += ShowExistingMark;
      CharacterBody.onBuffFirstStackGained += OnBuffGained;
    }
    internal static void Install(GameObject prefab) {
      prefab.AddComponent<XiaoheiCombat>();
    }

    private static BuffDef RegisterBuff(string name, string icon, Color color,
        bool positive) {
      var buff = ScriptableObject.CreateInstance<BuffDef>();
      buff.name = name; buff.iconSprite = GymIcons.Get(icon);
      // Positive buffs stack and are not debuffs; all others are non-stacking debuffs.
      buff.buffColor = color; buff.canStack = positive; buff.isDebuff = !positive;
      if (!R2API.ContentAddition.AddBuffDef(buff))
        throw new InvalidOperationException("Cannot register " + name);
      return buff;
    }

    private static GameObject Load(string path) {
      // Loads RoR2/Base/<path>.prefab synchronously, blocking until the asset is ready.
      return Addressables.LoadAssetAsync<GameObject>(
        "RoR2/Base/" + path + ".prefab").WaitForCompletion();
    }

    private static void ShowExistingMark(CharacterBody target) {
      if (target.HasBuff(marked)) ShowMark(target, null);
    }
    private static void OnBuffGained(CharacterBody target, BuffDef buff) {
      if (buff == marked) ShowMark(target, null);
    }
    internal static void ShowMark(CharacterBody target, Vector3? contact = null) {
      // The overlay is drawn only where a client is active and only for living targets; the visual
      // component is added on first use and then reused.
      if (!NetworkClient.active || !target || !target.healthComponent
        || !target.healthComponent.alive) return;
      var visual = target.GetComponent<XiaoheiMarkVisual>();
      if (!visual) visual = target.gameObject.AddComponent<XiaoheiMarkVisual>();
      visual.Show(target, marked, contact);
    }

    private void Awake() { body = GetComponent<CharacterBody>(); }
    // A client's displayed cadence advances before its command arrives.
    internal bool AcceptRemotePrimary(float interval) {
      return remotePrimary.TryAccept(Time.fixedTimeAsDouble, interval);
    }
    internal void PrimaryResult(bool landed) {
      // ConsumeCupLine runs on every result, so the cup flag covers exactly one shot; only a miss
      // after a cup speaks.
      if (ConsumeCupLine() && !landed) Speak("XIAOHEI_BOND_MISS");
      if (!landed) streak.Miss(Time.fixedTime);
      else if (streak.Hit()) RewardStreak();
      // After every result, the progress buff count mirrors the streak's hit count.
      body.SetBuffCount(hitProgress.buffIndex, streak.Hits);
    }
    internal bool ConsumeCupLine() {
      var result = nextShotAfterCup; nextShotAfterCup = false; return result;
    }
    internal uint PendingMiss { get { return streak.MissId; } }
    internal void SeekerResult(HealthComponent victim, bool hit, uint attemptedRepair,
        bool afterCup, Vector3 contact) {
      if (!hit) {
        if (afterCup) Speak("XIAOHEI_BOND_MISS");
        return;
      }
      // A dead shooter gains no streak progress and applies no mark.
      if (!body.healthComponent.alive) return;
      // A replay sentry can hit two marks in one frame. Repeated identical
      // hit reports never become growth for one shot.
      if (streak.Repair(attemptedRepair, Time.fixedTime)) RewardStreak();
      body.SetBuffCount(hitProgress.buffIndex, streak.Hits);
      if (!victim || !victim.alive || !victim.body) return;
      var marks = victim.GetComponent<XiaoheiMarks>();
      if (!marks) marks = victim.gameObject.AddComponent<XiaoheiMarks>();
      // Refresh learns whether the mark existed before this hit, so it must run before the buff is
      // reapplied.
      marks.Refresh(body, victim.body.HasBuff(marked));
      // Each hit sets a 5 s mark limited to one stack.
      victim.body.AddTimedBuff(marked, 5f, 1);
      var notice = new EffectData { origin = contact };
      notice.SetNetworkedObjectReference(victim.gameObject);
      // Sent to all clients, attached to the victim, at the contact point.
      EffectManager.SpawnEffect(markNotice, notice, true);
    }

    private void RewardStreak() {
      AddHighlight();
      XiaoheiBlink.ShortenRecharge(body);
    }
    internal void AddHighlight() {
      // Highlights are capped at 3.
      body.SetBuffCount(highlight.buffIndex, Mathf.Min(3, body.GetBuffCount(highlight) + 1));
    }
    internal int SpendHighlights() {
      // Returns at most 3 and always empties the highlights.
      int result = Mathf.Clamp(body.GetBuffCount(highlight), 0, 3);
      body.SetBuffCount(highlight.buffIndex, 0); return result;
    }

    internal static void OnCup(CharacterBody recipient) {
      // Server only, and only for a recipient that is up.
      if (!NetworkServer.active || !DownedRescue.IsUp(recipient)) return;
      var combat = recipient.GetComponent<XiaoheiCombat>();
      if (!combat) return;
      combat.AddHighlight();
      XiaoheiBlink.GrantCharge(recipient);
      combat.nextShotAfterCup = true;
      Speak("XIAOHEI_BOND_CUP");
    }

    // Refresh only marks this Cui owns; another mind keeps its cap and debt.
    internal static void OnCuiImpact(CharacterBody cui, HealthComponent victim) {
      if (!NetworkServer.active || !cui) return;
      var marks = ActiveMarks(victim);
      // Only marks that are currently active on the victim are covered.
      if (marks) marks.Cover(cui, victim);
    }
    internal static XiaoheiMarks ActiveMarks(HealthComponent victim) {
      return marked && victim && victim.body && victim.body.HasBuff(marked)
        ? victim.GetComponent<XiaoheiMarks>() : null;
    }
    internal static void Speak(string token) {
      // Broadcast to every player's chat.
      Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token });
    }
  }
}
