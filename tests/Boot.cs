using System.Collections.Generic;
using RiftSurvivor;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiftSurvivor.Tests
{
    /// Loads the plug-in once per test run, as BepInEx does: registration is static.
    public sealed class PluginFixture
    {
        public PluginFixture() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    [CollectionDefinition("run")]
    public sealed class RunCollection : ICollectionFixture<PluginFixture> { }

    /// Each test starts a fresh run with no one in it; each test spawns its own player.
    [Collection("run")]
    public abstract class RunTest
    {
        protected RunTest() => Game.StartRun();

        /// An enemy with the given health and no regen, then `settle` steps (it takes its stats on the first step after its spawn).
        protected static CharacterBody Enemy(float x, float z, float health = 110f, int settle = 0)
        {
            CharacterBody enemy = Game.SpawnEnemy(new Vector3(x, 0f, z));
            enemy.baseMaxHealth = health;
            enemy.baseRegen = enemy.levelRegen = 0f;
            Game.Step(settle);
            return enemy;
        }

        protected static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;
    }

    /// Two floats equal within a tolerance.
    sealed class Near : IEqualityComparer<(float, float)>
    {
        readonly float tolerance;
        public Near(float tolerance) => this.tolerance = tolerance;
        public bool Equals((float, float) a, (float, float) b) =>
            Mathf.Abs(a.Item1 - b.Item1) <= tolerance && Mathf.Abs(a.Item2 - b.Item2) <= tolerance;
        public int GetHashCode((float, float) value) => 0;
    }
}
