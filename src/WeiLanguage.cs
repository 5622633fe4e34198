/*
 * Registers the localized text for a survivor, attaches a rebuilt, procedurally posed model to its
 * body prefab, and implements its door-opening utility skill. WeiModel swaps the body's skinned
 * mesh onto a rig once a usable shader is found. Each frame it then picks a cached watch material
 * from the WeiVitals stack and door-pulse values and poses the bones from movement, aim and the
 * skill state machines' current states. WeiPortalCast captures an aim direction on the authority,
 * sends it to the server, and there asks the body's WeiPortal to open a door pair. WeiPortal keeps
 * the static list of live pairs that the aim and transit queries search.
 */
using RoR2;
using UnityEngine;
using R2API;
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    internal static class WeiLanguage
    {
        /// <summary>
        /// Each call passes a token key followed by three texts, which by their content are
        /// English, simplified Chinese and traditional Chinese. The numbers written into the
        /// descriptions are display text only; nothing in this method enforces them.
        /// </summary>
        internal static void Register()
        {
            SurvivorLanguage.Add("WEIGE_NAME", "Wei Ge", "伟哥", "偉哥");
            SurvivorLanguage.Add("WEIGE_SUBTITLE", "The Super Administrator", "超级管理员", "超級管理員");
            SurvivorLanguage.Add(
                "WEIGE_DESCRIPTION",
                "Wei Ge runs a smart home that picks its own delivery targets. Fly where you like and it will send chairs and sofas after nearby enemies. To take over, aim and hold primary fire. Your two-way doors can carry teammates and deliveries alike.",
                "伟哥给别墅装了自动送货。你管飞，系统会自己找怪扔家具，身后的飞怪也能锁。想指定收件人，再对准它按住左键。开一扇任意门，队友和飞出去的货物都能从另一头出来。",
                "偉哥給別墅裝了自動送貨。你管飛，系統會自己找怪扔家具，身後的飛怪也能鎖。想指定收件人，再對準牠按住左鍵。開一扇任意門，隊友和飛出去的貨物都能從另一頭出來。");
            SurvivorLanguage.Add(
                "WEIGE_OUTRO",
                "...and so he left, just in time to set the table.",
                "……于是他离开了，回家正好摆碗筷。",
                "……於是他離開了，回家正好擺碗筷。");
            SurvivorLanguage.Add(
                "WEIGE_OUTRO_FAILURE",
                "...and so he vanished, with one door still ajar.",
                "……于是他消失了，还留着一扇虚掩的门。",
                "……於是他消失了，還留著一扇虛掩的門。");
            SurvivorLanguage.Add(
                "WEIGE_STEPS_NAME",
                "Daily Step Goal",
                "今日步数达标",
                "今日步數達標");
            SurvivorLanguage.Add(
                "WEIGE_STEPS_DESC",
                "Walk or sprint 20m on the ground to earn one Fat Burn, up to 3. Opening a door adds 1 step. Your next primary or secondary throw spends one stack to deal <style=cIsDamage>25% more damage</style>.",
                "每在地面行走或冲刺 20 米，手表就攒 1 层燃脂，最多 3 层。成功开门记 1 步。左键或右键成功投出时自动消耗 1 层，伤害<style=cIsDamage>提高 25%</style>。",
                "每在地面行走或衝刺 20 公尺，手錶就攢 1 層燃脂，最多 3 層。成功開門記 1 步。左鍵或右鍵成功投出時自動消耗 1 層，傷害<style=cIsDamage>提高 25%</style>。");
            SurvivorLanguage.Add(
                "WEIGE_DELIVERY_NAME",
                "Furniture Delivery",
                "家具快送",
                "家具快送");
            SurvivorLanguage.Add(
                "WEIGE_DELIVERY_DESC",
                "Auto-target visible enemies within 60m. Cycle chair, sofa, table, fridge, lamp and wardrobe. Base damage 320% (400% with Fat Burn). Chair: interrupt; sofa: 4m shockwave; table: 3s bleed; fridge: 2s slow; lamp: chain to 2 enemies; wardrobe: 1.5x damage and stun. Grounded furniture remains 6s. Hold primary to aim manually.",
                "自动锁定周身 60 米可见敌人，轮流投出椅子、沙发、餐桌、冰箱、落地灯和衣柜。基础伤害 320%（燃脂 400%）。椅子打断；沙发震荡 4 米；餐桌流血 3 秒；冰箱减速 2 秒；灯电击另两敌；衣柜 1.5 倍重击并眩晕。落地保留 6 秒，按住左键手动瞄准。",
                "自動鎖定周身 60 公尺可見敵人，輪流投出椅子、沙發、餐桌、冰箱、落地燈和衣櫃。基礎傷害 320%（燃脂 400%）。椅子打斷；沙發震盪 4 公尺；餐桌流血 3 秒；冰箱減速 2 秒；燈電擊另兩敵；衣櫃 1.5 倍重擊並暈眩。落地保留 6 秒，按住左鍵手動瞄準。");
            SurvivorLanguage.Add(
                "WEIGE_CUT_NAME",
                "Cut / Paste",
                "剪切 / 粘贴",
                "剪下 / 貼上");
            SurvivorLanguage.Add(
                "WEIGE_CUT_DESC",
                "Tap to throw the nearest visible non-boss enemy within 25m. Hold to carry it, even through a door, then release to throw. The payload and its victim each take <style=cIsDamage>600% damage</style> (750% with Fat Burn). Cooldown 5s on a successful throw.",
                "点按可抓起 25 米内最近的可见普通怪，朝准星投出。长按可拎着它穿门，松开时再瞄准。两只怪相撞各受<style=cIsDamage>600% 伤害</style>，消耗燃脂时为 750%。成功投出后冷却 5 秒。",
                "點按可抓起 25 公尺內最近的可見普通怪，朝準星投出。長按可拎著牠穿門，鬆開時再瞄準。兩隻怪相撞各受<style=cIsDamage>600% 傷害</style>，消耗燃脂時為 750%。成功投出後冷卻 5 秒。");
            SurvivorLanguage.Add(
                "WEIGE_PORTAL_NAME",
                "Door to Door",
                "全屋直达",
                "全屋直達");
            SurvivorLanguage.Add(
                "WEIGE_PORTAL_DESC",
                "Travel up to 20m toward the crosshair, stopping before walls. Leave a two-way door for 3s for yourself, teammates and thrown objects. Cooldown 7s.",
                "沿准星移动最多 20 米，遇墙停在墙前。起点与出口在 3 秒内双向互通，队友、家具和抛出的小怪也能穿门。冷却 7 秒。",
                "沿準星移動最多 20 公尺，遇牆停在牆前。起點與出口在 3 秒內雙向互通，隊友、家具和拋出的小怪也能穿門。冷卻 7 秒。");
            SurvivorLanguage.Add(
                "WEIGE_SELECT_NAME",
                "Select All",
                "全选",
                "全選");
            SurvivorLanguage.Add(
                "WEIGE_SELECT_DESC",
                "Summon 100 furniture over 2s. They auto-target visible enemies within 60m, spread across them, and switch targets when one dies. Each deals <style=cIsDamage>400% base damage</style>, modified by its type and keeping its special effect. Works with no enemies in sight. Keeps Fat Burn. Cooldown 18s.",
                "2 秒内召唤 100 件家具，自动锁定周身 60 米内的可见敌人并平均分配，目标阵亡时自动转火。每件以<style=cIsDamage>400% 基础伤害</style>乘自身倍率，并保留专属效果。没有敌人也能施放。保留燃脂，冷却 18 秒。",
                "2 秒內召喚 100 件家具，自動鎖定周身 60 公尺內的可見敵人並平均分配，目標陣亡時自動轉火。每件以<style=cIsDamage>400% 基礎傷害</style>乘自身倍率，並保留專屬效果。沒有敵人也能施放。保留燃脂，冷卻 18 秒。");
            SurvivorLanguage.Add(
                "WEIGE_DOOR_STEP",
                "Today's steps +1",
                "今日步数 +1",
                "今日步數 +1");
            SurvivorLanguage.Add(
                "WEIGE_FLIGHT_ON",
                "Flight enabled",
                "准星飞行已开启",
                "準星飛行已開啟");
            SurvivorLanguage.Add(
                "WEIGE_FLIGHT_OFF",
                "Flight disabled",
                "准星飞行已关闭",
                "準星飛行已關閉");
            SurvivorLanguage.Add(
                "WEIGE_SHOES",
                "Wei Ge: “Shoes off indoors.”",
                "伟哥：「进屋换鞋。」",
                "偉哥：「進屋換鞋。」");
            SurvivorLanguage.Add(
                "WEIGE_COACH",
                "Cui Ge: “This counts toward your workout too?”",
                "崔哥：「这也算你练的？」",
                "崔哥：「這也算你練的？」");
            SurvivorLanguage.Add(
                "WEIGE_SHARING",
                "Wei Ge: “Family sharing.”",
                "伟哥：「家庭共享。」",
                "偉哥：「家庭共享。」");
            SurvivorLanguage.Add(
                "WEIGE_PASS",
                "Wei Ge: “I set that up perfectly. How could you miss?”",
                "伟哥：「给你喂这么舒服还打不中？」",
                "偉哥：「給你餵這麼舒服還打不中？」");
            SurvivorLanguage.Add(
                "WEIGE_CATCH",
                "Xiaohei: “Look again. Who finished it?”",
                "小黑：「你看清楚，谁补的伤害？」",
                "小黑：「你看清楚，誰補的傷害？」");
        }
    }

    /// <summary>
    /// DisallowMultipleComponent makes a second AddComponent on the same object fail. The high
    /// execution order runs this LateUpdate after scripts with lower order values, so its mesh,
    /// material and bone writes land last in the frame.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(30100)]
    public sealed class WeiModel : MonoBehaviour
    {
        /// <summary>
        /// Static cache shared by every instance, filled lazily: the slot index is the stack count
        /// 0 to 3, plus 4 while the door pulse is active, so eight slots cover every case.
        /// </summary>
        private static readonly Material[] WatchMaterials = new Material[8];
        /// <summary>
        /// Built once, by the first instance that finds a shader; later instances reuse it whatever
        /// shader they would have found.
        /// </summary>
        private static FriendSkin skin;
        /// <summary>
        /// Keeps the attach error from being logged more than once across all instances.
        /// </summary>
        private static bool reportedFailure;
        /// <summary>
        /// Palette colours packed as 0xRRGGBB; the segment at index i lights when i is less than
        /// the stack count.
        /// </summary>
        private static readonly int[] SegmentSwatches = { 0x67f1b9, 0x70f3bb, 0x7af5bd };
        private const int StepSwatch = 0xf6bb68;
        private RoR2.CharacterModel model;
        private RoR2.CharacterBody body;
        private SkinnedMeshRenderer target;
        private CuiRig rig;
        private Vector3 previousPosition;
        /// <summary>
        /// phase and stride drive the walk cycle, pitch and yaw the smoothed aim, grip the carry
        /// pose; release and select jump to 1 on a skill start and then decay to 0.
        /// </summary>
        private float phase, stride, pitch, yaw, grip, release, select;
        /// <summary>
        /// Last state seen on each skill machine, compared by reference so a pose trigger fires
        /// once per new state object.
        /// </summary>
        private EntityStates.EntityState previousWeapon;
        private EntityStates.EntityState previousCarry;
        private EntityStates.EntityState previousSpecial;

        internal static Texture2D Portrait { get; } = FriendSkin.Portrait("WeiGe");

        /// <summary>
        /// Places the component on the CharacterModel's object if there is one, else the
        /// Animator's, else the prefab root. Awake only finds the CharacterModel when it sits on
        /// that same object.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            OriginalModelGuard.Prepare(prefab);
            RoR2.CharacterModel rendered = prefab.GetComponentInChildren<RoR2.CharacterModel>(true);
            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            GameObject host = rendered ? rendered.gameObject : animator ? animator.gameObject : prefab;
            host.AddComponent<WeiModel>();
        }

        /// <summary>
        /// Prefers the renderer named "CommandoMesh", then the model's main skinned renderer, then
        /// the first skinned renderer found. It runs LateUpdate at once so the rig is in place
        /// before the first frame renders.
        /// </summary>
        private void Awake()
        {
            model = GetComponent<RoR2.CharacterModel>();
            body = GetComponentInParent<RoR2.CharacterBody>();
            SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            target = Array.Find(renderers, r => r.name == "CommandoMesh");
            if (!target && model) target = model.mainSkinnedMeshRenderer;
            if (!target && renderers.Length > 0) target = renderers[0];
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (!target) return;
            // The target's slot in the CharacterModel's renderer infos; -1 when there is no model
            // or the renderer isn't listed, and then the material is set on the renderer directly.
            RoR2.CharacterModel.RendererInfo[] infos = model ? model.baseRendererInfos : null;
            int rendererIndex = -1;
            for (int i = 0; infos != null && i < infos.Length; i++)
                if (infos[i].renderer == target) { rendererIndex = i; break; }
            // The rig is built lazily. A missing shader returns with rig still null, so the
            // attempt repeats next frame until a shader turns up.
            if (rig == null)
            {
                try
                {
                    Shader shader = SurvivorModel.FindSkinShader(
                        target, rendererIndex >= 0 ? infos[rendererIndex].defaultMaterial : null);
                    if (!shader) return;
                    skin ??= new FriendSkin("WeiGe", shader, CuiRig.Names);
                    rig = new CuiRig(transform, target, body, skin.Pivots);
                    rig.Root.name = "WeiGeRig";
                    previousPosition = transform.position;
                    // Hides every child MeshRenderer whose name starts with "GunMesh".
                    foreach (MeshRenderer gun in GetComponentsInChildren<MeshRenderer>(true))
                        if (gun.name.StartsWith("GunMesh", StringComparison.Ordinal))
                            gun.forceRenderingOff = true;
                }
                catch (Exception error)
                {
                    // A thrown error disables the component for good, so the attach is never
                    // retried and the model is never posed.
                    if (!reportedFailure)
                        Debug.LogError($"[RiftSurvivor] Could not attach Wei Ge's model: {error}");
                    reportedFailure = true;
                    enabled = false;
                    return;
                }
            }
            // Without a body, as on a bodyless display, the watch shows all three segments and no
            // pulse.
            float pulse = body ? WeiVitals.DoorPulse(body) : 0f;
            Material displayMaterial = WatchMaterial(
                body ? Mathf.Clamp(WeiVitals.Stacks(body), 0, 3) : 3, pulse > 0f);
            displayMaterial = SurvivorDisplay.DisplayMaterial(displayMaterial, body);
            // Rebinds only when the mesh or root bone differs from the rig's, as on the first
            // frame or after something else reassigns them. The fixed local bounds keep culling
            // tied to the rig's size rather than the old mesh.
            if (target.sharedMesh != skin.Mesh || target.rootBone != rig.Root)
            {
                target.bones = rig.OrderedBones;
                target.rootBone = rig.Root;
                target.sharedMesh = skin.Mesh;
                target.sharedMaterial = displayMaterial;
                target.localBounds = new Bounds(Vector3.up, new Vector3(2.6f, 2.8f, 2.5f));
            }
            // A tracked renderer gets its default material through the renderer info, and
            // materialsDirty is set so the CharacterModel picks up the change; writing
            // sharedMaterial alone would bypass that info.
            if (rendererIndex >= 0 && infos[rendererIndex].defaultMaterial != displayMaterial)
            {
                infos[rendererIndex].defaultMaterial = displayMaterial;
                model.materialsDirty = true;
            }
            else if (rendererIndex < 0 && target.sharedMaterial != displayMaterial)
                target.sharedMaterial = displayMaterial;
            OriginalModelGuard.Reveal(target);
            // With no body the unscaled clock is used, so the model keeps moving regardless of the
            // time scale.
            Pose(body ? Time.deltaTime : Time.unscaledDeltaTime, pulse);
        }

        /// <summary>
        /// Builds one watch material per state from a copy of the skin palette, so skin.Colors
        /// itself is never altered. Example: stacks 2 with pulse gives index 6. Pixels matching the
        /// first two swatches keep their colour and glow, the third swatch's pixels turn the dark
        /// inactive colour with black glow, and the step swatch pixels glow. Every other pixel
        /// keeps its colour and gets black glow, so nothing else emits.
        /// </summary>
        private static Material WatchMaterial(int stacks, bool pulse)
        {
            int index = stacks + (pulse ? 4 : 0);
            if (WatchMaterials[index]) return WatchMaterials[index];
            Color32[] displayColors = (Color32[])skin.Colors.Clone();
            Color32[] glowColors = new Color32[displayColors.Length];
            Color32 inactive = new Color32(0x2b, 0x3e, 0x36, 0xff);
            for (int i = 0; i < displayColors.Length; i++)
            {
                Color32 color = displayColors[i];
                // Packs the pixel in the same 0xRRGGBB form as the swatch constants; alpha is
                // ignored.
                int rgb = (color.r << 16) | (color.g << 8) | color.b;
                int swatch = Array.IndexOf(SegmentSwatches, rgb);
                glowColors[i] = new Color32(0, 0, 0, 0xff);
                if (swatch >= 0 || rgb == StepSwatch)
                {
                    bool active = swatch >= 0 ? swatch < stacks : pulse;
                    if (active) glowColors[i] = displayColors[i];
                    else displayColors[i] = inactive;
                }
            }
            Material watch = new Material(skin.Material) { name = "WeiGeWatch" + index };
            watch.mainTexture = FriendSkin.Palette(
                "WeiGeDisplay" + index, displayColors);
            Texture2D glow = FriendSkin.Palette("WeiGeWatchGlow" + index, glowColors);
            // Emission is set on whichever property set the shader exposes, the _EmTex group or
            // the standard _EmissionMap one, and both are set if both exist.
            if (watch.HasProperty("_EmTex"))
            {
                watch.SetTexture("_EmTex", glow);
                if (watch.HasProperty("_EmColor")) watch.SetColor("_EmColor", Color.white);
                if (watch.HasProperty("_EmPower")) watch.SetFloat("_EmPower", 1.4f);
            }
            if (watch.HasProperty("_EmissionMap"))
            {
                watch.EnableKeyword("_EMISSION");
                watch.SetTexture("_EmissionMap", glow);
                if (watch.HasProperty("_EmissionColor")) watch.SetColor("_EmissionColor", Color.white);
            }
            CombatVisuals.ApplyReadability(watch, glow, 1.4f);
            // Stores the result, so each index is built once for the whole process.
            return WatchMaterials[index] = watch;
        }

        /// <summary>
        /// Works from the bone array in CuiRig's order, so the fixed indices below depend on that
        /// order.
        /// </summary>
        private void Pose(float dt, float pulse)
        {
            Transform[] bones = rig.OrderedBones;
            float breath = Mathf.Sin((body ? Time.time : Time.unscaledTime) * 1.9f);
            Vector3 delta = transform.position - previousPosition;
            previousPosition = transform.position;
            // Uses horizontal displacement per frame. Jumps of 1 m or more in one frame, such as a
            // door transit, count as zero speed, so they never spike the stride. Example: 0.105 m
            // in a 1/60 s frame is 6.3 m/s, which gives a stride target of 1.
            float speed = body && dt > 0.0001f && delta.sqrMagnitude < 1f
                ? Vector3.ProjectOnPlane(delta, Vector3.up).magnitude / dt
                : 0f;
            // Stride moves at most 7 units per second toward its target, and the cycle speed rises
            // from 5 to 10.5 radians per second as stride goes from 0 to 1.
            stride = Mathf.MoveTowards(stride, Mathf.Clamp01(speed / 6.3f), 7f * dt);
            phase += dt * Mathf.Lerp(5f, 10.5f, stride);
            float oscillation = Mathf.Sin(phase) * stride;

            float aimPitch = 0f, aimYaw = 0f;
            if (body && body.inputBank)
            {
                // Converts the aim into rig-root space. Looking straight up gives local.y = 1 and
                // a pitch of -90 degrees, and yaw is clamped to ±65 degrees.
                Vector3 local = rig.Root.InverseTransformDirection(body.inputBank.aimDirection);
                aimPitch = -Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
                aimYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -65f, 65f);
            }
            // Frame-rate-independent smoothing factor: at dt = 1/60 it is about 0.21, closing
            // roughly a fifth of the gap each frame.
            float blend = 1f - Mathf.Exp(-14f * dt);
            pitch = Mathf.Lerp(pitch, aimPitch, blend);
            yaw = Mathf.Lerp(yaw, aimYaw, blend);

            // Entering a new WeiDelivery or WeiPaste state sets release to 1, and entering
            // WeiSelectAll sets select to 1. Both then decay below, release in 0.25 s at 4 per
            // second and select in about 0.36 s at 2.8 per second.
            if (body && body.skillLocator)
            {
                RoR2.EntityStateMachine primary = body.skillLocator.primary.stateMachine;
                RoR2.EntityStateMachine secondary = body.skillLocator.secondary.stateMachine;
                RoR2.EntityStateMachine special = body.skillLocator.special.stateMachine;
                if (primary && !ReferenceEquals(previousWeapon, primary.state))
                {
                    previousWeapon = primary.state;
                    if (previousWeapon is WeiDelivery) release = 1f;
                }
                if (secondary && !ReferenceEquals(previousCarry, secondary.state))
                {
                    previousCarry = secondary.state;
                    if (previousCarry is WeiPaste) release = 1f;
                }
                if (special && !ReferenceEquals(previousSpecial, special.state))
                {
                    previousSpecial = special.state;
                    if (previousSpecial is WeiSelectAll) select = 1f;
                }
            }
            // The carry pose needs both the last seen secondary state to be WeiCut and
            // WeiThrowActor to report something held by this body.
            bool carrying = body
                && previousCarry is WeiCut
                && WeiThrowActor.HeldBy(body);
            grip = Mathf.Lerp(grip, carrying ? 1f : 0f, blend);
            // As pulse runs from 1 to 0 this gives five sine cycles whose size shrinks with pulse.
            float beat = Mathf.Sin(pulse * 5f * Mathf.PI * 2f) * pulse;

            bones[0].localPosition = skin.Pivots[0]
                + Vector3.up * (0.014f * Mathf.Abs(oscillation) + 0.002f * breath);
            bones[0].localRotation = Quaternion.Euler(
                2.3f * stride,
                oscillation * 3.5f,
                -oscillation * 1.9f);
            bones[1].localRotation = Quaternion.Euler(pitch * 0.17f + 0.45f * breath, yaw * 0.36f, 0f);
            bones[2].localRotation = Quaternion.Euler(pitch * 0.45f + pulse * 6f, yaw * 0.44f, 0f);
            bones[6].localRotation = Quaternion.Euler(
                6f * oscillation - grip * 26f - release * 21f, yaw * 0.22f - grip * 9f, -7f * select);
            bones[7].localRotation = Quaternion.Euler(
                release * 35f + grip * 11f, 0f, select * 10f);
            bones[8].localRotation = Quaternion.Euler(-13f * grip + 9f * release, 8f * grip, 0f);
            bones[3].localRotation = Quaternion.Euler(
                -13f * oscillation - 19f * select, 0f, -16f * select);
            bones[4].localRotation = Quaternion.Euler(-12f * pulse, 0f, 0f);
            bones[5].localRotation = Quaternion.Euler(1.8f * beat, -9f * select, 3f * beat);
            release = Mathf.MoveTowards(release, 0f, 4f * dt);
            select = Mathf.MoveTowards(select, 0f, 2.8f * dt);
            bool airborne = body && body.characterMotor && !body.characterMotor.isGrounded;
            // Two three-bone chains start at indices 9 and 12 and swing in opposite phase.
            // Example: direction -0.5 gives a back swing of 22 degrees and a third-bone angle of
            // -0.43 * 22 - 5.5 ≈ -15. In the air both chains hold fixed angles instead.
            for (int side = 0; side < 2; side++)
            {
                int upper = 9 + side * 3;
                float direction = side == 0 ? oscillation : -oscillation;
                float backSwing = Mathf.Max(0f, -direction) * 44f;
                if (airborne)
                {
                    direction = side == 0 ? 0.48f : -0.25f;
                    backSwing = side == 0 ? 33f : 49f;
                }
                bones[upper].localRotation = Quaternion.Euler(-31f * direction, 0f, 0f);
                bones[upper + 1].localRotation = Quaternion.Euler(backSwing, 0f, 0f);
                bones[upper + 2].localRotation = Quaternion.Euler(
                    -0.43f * backSwing + direction * 11f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Utility state: the authority fills in the direction, the server reads it, and only the
    /// server opens the door.
    /// </summary>
    public sealed class WeiPortalCast : EntityStates.BaseSkillState
    {
        private Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            // A direction already filled in, as on the server after a valid deserialize, is kept;
            // otherwise the state's own aim ray is used.
            if (direction.sqrMagnitude < 0.5f) direction = GetAimRay().direction;
            if (!NetworkServer.active || !healthComponent || !healthComponent.alive || !skillLocator) return;
            RoR2.GenericSkill skill = skillLocator.utility;
            // Opens only when this machine is the utility skill's machine and that skill's
            // activation state is this type.
            if (!skill || skill.stateMachine != outer || skill.activationState.stateType != typeof(WeiPortalCast)) return;
            WeiPortal portal = GetComponent<WeiPortal>();
            if (portal) portal.Open(characterBody, direction);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer); writer.Write(direction);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Vector3 received = reader.ReadVector3();
            // Accepts only near-unit vectors, with squared length between 0.8 and 1.2. Anything
            // else leaves the direction zero, and OnEnter then falls back to the aim ray.
            if (received.sqrMagnitude is > 0.8f and < 1.2f) direction = received.normalized;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state, 0.08 s after entering it.
            if (isAuthority && fixedAge >= 0.08f) outer.SetNextStateToMain();
        }
    }

    public sealed class WeiPortal : MonoBehaviour
    {
        /// <summary>
        /// Every live door pair, shared by all bodies and searched by the aim and transit queries.
        /// </summary>
        internal static readonly List<WeiDoorPair> Pairs = new List<WeiDoorPair>();
        private static GameObject pairPrefab;
        /// <summary>
        /// Gap kept between the body's capsule and walls, both when stopping the move and when
        /// shrinking the overlap probe.
        /// </summary>
        private const float Skin = 0.035f;

        /// <summary>
        /// Creates the network-registered pair prefab that Open instantiates; it must run before
        /// any Open.
        /// </summary>
        internal static void Register()
        {
            pairPrefab = PrefabAPI.CreateEmptyPrefab("WeiLinkedDoors", true);
            pairPrefab.AddComponent<WeiDoorPair>();
        }

        internal static void Install(GameObject body) => body.AddComponent<WeiPortal>();

        /// <summary>
        /// Runs on the server through WeiPortalCast. It sweeps the body's capsule up to 20 m and
        /// stops Skin short of any world hit. Example: a wall at 12 m gives a move of 11.965 m.
        /// </summary>
        internal void Open(RoR2.CharacterBody owner, Vector3 direction)
        {
            if (!owner || !owner.characterMotor || !owner.teamComponent) return;
            direction.Normalize();
            if (direction.sqrMagnitude < 0.5f) return;
            Capsule(owner, out Vector3 top, out Vector3 bottom, out float probe);
            float distance = 20f;
            if (Physics.CapsuleCast(top, bottom, probe, direction, out RaycastHit hit,
                    distance + Skin, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                distance = Mathf.Min(distance, hit.distance - Skin);
            Vector3 displacement = direction * distance;
            // Moves of 0.1 m or less and destinations that overlap world geometry are rejected.
            // These checks run before the charge is spent, so a rejected cast costs nothing.
            if (distance <= 0.1f || Blocked(owner, displacement)
                || !CuiServerCharges.TrySpend(owner, owner.skillLocator.utility, false)) return;
            WeiDoorPair pair = Instantiate(
                pairPrefab, owner.corePosition, Quaternion.identity).GetComponent<WeiDoorPair>();
            // The pair spans the core position before and after the move; the owner's transform is
            // then moved by the same displacement.
            pair.Initialize(owner, owner.corePosition, owner.corePosition + displacement, direction);
            pair.Move(owner, owner.transform.position + displacement, true);
            NetworkServer.Spawn(pair.gameObject);
            WeiVitals.OnDoorOpened(owner);
        }

        /// <summary>
        /// Gets the world-space sphere centres and a radius from the motor's capsule, using the
        /// larger of the x and z scales for the radius. Example: radius 0.5, height 2, unit scale
        /// gives centres 0.5 m above and below the centre and a probe of 0.465. With no capsule, a
        /// single sphere at the core position is used.
        /// </summary>
        private static void Capsule(
            RoR2.CharacterBody body, out Vector3 top, out Vector3 bottom, out float probe)
        {
            CharacterMotor motor = body.characterMotor;
            CapsuleCollider capsule =
                motor && motor.Motor ? motor.Motor.Capsule : null;
            if (!capsule)
            {
                probe = Mathf.Max(0.08f, body.radius - Skin);
                top = bottom = body.corePosition;
                return;
            }
            Vector3 scale = capsule.transform.lossyScale;
            float radius = capsule.radius
                * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float half = Mathf.Max(
                0f, 0.5f * capsule.height * Mathf.Abs(scale.y) - radius);
            Vector3 center = capsule.transform.TransformPoint(capsule.center);
            Vector3 offset = capsule.transform.up * half;
            top = center + offset;
            bottom = center - offset;
            probe = Mathf.Max(0.05f, radius - Skin);
        }

        /// <summary>
        /// True when the capsule, shifted by the displacement, would overlap world geometry.
        /// </summary>
        internal static bool Blocked(RoR2.CharacterBody body, Vector3 displacement)
        {
            Capsule(body, out Vector3 top, out Vector3 bottom, out float probe);
            return Physics.CheckCapsule(
                top + displacement, bottom + displacement, probe,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The ray only reaches the first world hit within 60 m, so a door behind a wall is never
        /// chosen. The returned entry is the door on the side the ray crosses first.
        /// </summary>
        internal static bool TryAim(
            RoR2.CharacterBody owner, Ray aim, out Vector3 entry)
        {
            entry = default;
            float wall = 60f;
            if (Physics.Raycast(aim, out RaycastHit hit, wall, RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) wall = hit.distance;
            if (!Closest(
                    owner, aim, wall, out WeiDoorPair pair, out bool first, out float _))
                return false;
            entry = first ? pair.first : pair.second;
            return true;
        }

        /// <summary>
        /// Checks the segment from one position to the next against all pairs. blockedUntil is only
        /// read here and compared with fixed time. The arrival point sits 0.03 m past the opposite
        /// door along the exit heading, and toEntryDistance lets the caller know how much of the
        /// move lay before the door.
        /// </summary>
        internal static bool TryTransit(
            RoR2.CharacterBody owner, Vector3 from, Vector3 to, ref float blockedUntil,
            out Vector3 arrival, out Vector3 exitHeading, out float toEntryDistance)
        {
            arrival = exitHeading = default;
            toEntryDistance = float.PositiveInfinity;
            Vector3 displacement = to - from;
            float total = displacement.magnitude;
            if (Time.fixedTime < blockedUntil || total < 0.0001f
                || !Closest(owner, new Ray(from, displacement / total), total,
                    out WeiDoorPair pair, out bool first, out toEntryDistance))
                return false;
            exitHeading = first ? pair.axis : -pair.axis;
            arrival = (first ? pair.second : pair.first) + exitHeading * 0.03f;
            return true;
        }

        /// <summary>
        /// Each accepted crossing becomes the new limit, so only the nearest one survives and ties
        /// keep the earlier pair. Destroyed pairs still in the list fail the Unity null check and
        /// are skipped.
        /// </summary>
        private static bool Closest(
            RoR2.CharacterBody owner, Ray ray, float maximum,
            out WeiDoorPair best, out bool first, out float nearest)
        {
            best = null; first = false; nearest = maximum;
            if (!owner || !owner.teamComponent) return false;
            foreach (WeiDoorPair pair in Pairs)
                if (pair && pair.Allows(owner)
                    && pair.Crosses(ray, nearest, out bool firstSide, out float distance))
                { best = pair; first = firstSide; nearest = distance; }
            return best;
        }
    }
}
