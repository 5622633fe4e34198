// Stand-in for the game's method hooks (not the generated hook library): events per hooked method.
// The runtime's methods run through Invoke*: every hook wraps the one added before it, the original innermost.
using System;
using UnityEngine;

namespace On.RoR2
{
    static class Chain
    {
        public static T Build<T>(Delegate hooks, T orig, Func<Delegate, T, T> wrap) where T : Delegate
        {
            if (hooks == null) return orig;
            T chain = orig;
            foreach (Delegate hook in hooks.GetInvocationList()) chain = wrap(hook, chain);
            return chain;
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;

        public static void InvokeRecalculateStats(global::RoR2.CharacterBody self, orig_RecalculateStats orig) =>
            Chain.Build(RecalculateStats, orig, (h, next) => s => ((hook_RecalculateStats)h)(next, s))(self);
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;

        public delegate float orig_GetBarrierDecayRate(global::RoR2.HealthComponent self);
        public delegate float hook_GetBarrierDecayRate(orig_GetBarrierDecayRate orig, global::RoR2.HealthComponent self);
        public static event hook_GetBarrierDecayRate GetBarrierDecayRate;

        public static void InvokeTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamageProcess orig) =>
            Chain.Build(TakeDamageProcess, orig, (h, next) => (s, d) => ((hook_TakeDamageProcess)h)(next, s, d))(self, damageInfo);

        public static float InvokeGetBarrierDecayRate(global::RoR2.HealthComponent self, orig_GetBarrierDecayRate orig) =>
            Chain.Build(GetBarrierDecayRate, orig, (h, next) => s => ((hook_GetBarrierDecayRate)h)(next, s))(self);
    }

    public static class GenericSkill
    {
        public delegate bool orig_CanExecute(global::RoR2.GenericSkill self);
        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.GenericSkill self);
        public static event hook_CanExecute CanExecute;

        public delegate bool orig_ExecuteIfReady(global::RoR2.GenericSkill self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.GenericSkill self);
        public static event hook_ExecuteIfReady ExecuteIfReady;

        public static bool InvokeCanExecute(global::RoR2.GenericSkill self, orig_CanExecute orig) =>
            Chain.Build(CanExecute, orig, (h, next) => s => ((hook_CanExecute)h)(next, s))(self);

        public static bool InvokeExecuteIfReady(global::RoR2.GenericSkill self, orig_ExecuteIfReady orig) =>
            Chain.Build(ExecuteIfReady, orig, (h, next) => s => ((hook_ExecuteIfReady)h)(next, s))(self);
    }

    public static class EquipmentSlot
    {
        public delegate bool orig_ExecuteIfReady(global::RoR2.EquipmentSlot self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.EquipmentSlot self);
        public static event hook_ExecuteIfReady ExecuteIfReady;

        public static bool InvokeExecuteIfReady(global::RoR2.EquipmentSlot self, orig_ExecuteIfReady orig) =>
            Chain.Build(ExecuteIfReady, orig, (h, next) => s => ((hook_ExecuteIfReady)h)(next, s))(self);
    }

    public static class Interactor
    {
        public delegate void orig_PerformInteraction(global::RoR2.Interactor self, GameObject interactableObject);
        public delegate void hook_PerformInteraction(orig_PerformInteraction orig, global::RoR2.Interactor self, GameObject interactableObject);
        /// <summary>
        /// No Invoke method exists for this event, and only this class can raise it, so
        /// PerformInteraction hooks never run in this stub, unlike the generated hooks, which run
        /// each time the game calls the method.
        /// </summary>
        public static event hook_PerformInteraction PerformInteraction;
    }
}
