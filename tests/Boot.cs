using RiftSurvivor;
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

    /// Each test starts a fresh run with the local player spawned, as the example does.
    [Collection("run")]
    public abstract class RunTest
    {
        protected RunTest() => Game.StartRun();
    }
}
