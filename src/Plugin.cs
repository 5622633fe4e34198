/*
 * Plugin entry point. It declares the hard API dependencies and requires every player to have the
 * same mod version. Awake then registers the shared systems, each survivor in Roster, and finally
 * the visuals, HUD, flight and rescue systems.
 */
using System;
using BepInEx;
using R2API.Utils;

namespace RiftSurvivor
{
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin("local.r2mod.riftsurvivor", "小黑大哥合集", "0.5.28")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pairs a name, used only in log messages, with each survivor's registration call.
        /// </summary>
        static readonly (string Name, Action Register)[] Roster =
        {
            ("崔哥", SurvivorContent.Register), ("小黑", XiaoheiContent.Register),
            ("杰哥", JieContent.Register), ("伟哥", WeiContent.Register),
        };
        void Awake()
        {
            // These run before any survivor, outside any try block.
            SkillSpectacle.Register(); NarutoFx.Register();
            DirectSkillKillReset.Register();
            int registered = 0;
            // Each survivor registers in its own try block. A failure is logged and skipped, the
            // rest still register, and the logged count includes only successes.
            foreach (var hero in Roster)
                try { hero.Register(); ++registered; }
                catch (Exception error)
                {
                    Logger.LogError($"{hero.Name} 注册失败 ({Info.Metadata.Version}): {error}");
                }
            CombatVisuals.Initialize();
            CombatStatusHud.Register();
            HiddenFlight.Register();
            DownedRescue.Register();
            Logger.LogInfo($"{Info.Metadata.Name} {Info.Metadata.Version}: 已注册 {registered}/{Roster.Length} 位角色。");
        }
    }
}
