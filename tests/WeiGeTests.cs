/*
 * Single-player tests cover the WeiGe survivor: its registration, fat-burn stacks earned by
 * walking, furniture throws and their statuses, auto-fire targeting, the carry-and-throw
 * secondary, the portal utility, the special barrage and the built models. The constructor spawns
 * WeiGe with zero crit and records, as victim and damage pairs, every direct hit it deals. Dispose
 * unsubscribes that recorder. The expected amounts follow a damage stat of 12: a 3.2x chair is
 * 38.4, and a 4x throw with fat burn is 48. Step counts follow 50 steps per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace RiftSurvivor.Tests
{
    public sealed class WeiGeTests : RunTest, IDisposable
    {
        readonly CharacterBody wei;
        /// <summary>
        /// Holds the damageInfo amount of each hit WeiGe dealt, so only WeiGe's own throws appear
        /// here.
        /// </summary>
        readonly List<(CharacterBody victim, float damage)> hits = new List<(CharacterBody, float)>();
        readonly Action<DamageReport> record;

        public WeiGeTests()
        {
            wei = Game.SpawnPlayer("WeiGe", Vector3.zero);
            wei.baseCrit = 0f;
            // Damage-over-time ticks are left out, so the table's status cannot add entries
            // between direct hits.
            record = r => { if (r.attackerBody == wei && (r.damageInfo.damageType & DamageType.DoT) == 0) hits.Add((r.victimBody, r.damageInfo.damage)); };
            GlobalEventManager.onServerDamageDealt += record;
            Game.Step(2);
        }

        public void Dispose() => GlobalEventManager.onServerDamageDealt -= record;

        int FatBurn => WeiVitals.Stacks(wei);
        /// <summary>
        /// Rounding to two decimals lets float products such as 3.2 x 12 compare exactly with
        /// literals like 38.4.
        /// </summary>
        float[] DamageTo(CharacterBody victim) => hits.Where(h => h.victim == victim).Select(h => (float)Math.Round(h.damage, 2)).ToArray();
        static WeiThrowActor[] Actors => Engine.LiveComponents().OfType<WeiThrowActor>().ToArray();
        static EntityState BodyState(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;
        /// <summary>
        /// Builds the piece 4 m short of the mob along -z and launches it along +z at the mob's
        /// main hurt box, with the 3.2 figure the chair uses.
        /// </summary>
        void Throw(FurnitureKind kind, CharacterBody mob) => WeiThrowActor.MakeFurnitureKind(wei, mob.corePosition + Vector3.back * 4f, kind)
            .Launch(wei, new WeiAim { ray = new Ray(wei.aimOrigin, Vector3.forward), target = mob.mainHurtBox }, 3.2f, DamageTypeCombo.GenericPrimary, false, 0u);
        static void Wall(float z)
        {
            // A 20 x 10 x 1 box on the world layer, centred on x 0 at the given z, spans WeiGe's
            // forward path.
            var wall = new GameObject("Wall", typeof(BoxCollider)) { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(0f, 0f, z);
            wall.GetComponent<BoxCollider>().size = new Vector3(20f, 10f, 1f);
        }

        [Fact]
        public void RegistersWeiGeBodyMasterAndDisplayWithTheModel()
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef("WeiGe");
            CharacterBody prefab = def.bodyPrefab.GetComponent<CharacterBody>();
            // Compared as one tuple, so a failure shows all three values together.
            Assert.Equal(("WeiGeBody", "WEIGE_NAME", "WEIGE_SUBTITLE"), (def.bodyPrefab.name, prefab.baseNameToken, prefab.subtitleNameToken));
            Assert.Equal("Wei Ge", Language.GetString("WEIGE_NAME"));
            Assert.Equal("WeiGeMonsterMaster", MasterCatalog.FindMasterForBody(def.bodyPrefab).name);
            // 120 at level 1 and 192 at level 3 means 36 more health per level.
            Assert.Equal(120f, wei.healthComponent.fullHealth);
            wei.level = 3f;
            wei.RecalculateStats();
            Assert.Equal(192f, wei.maxHealth);
            Assert.Equal("WeiGeDisplay", def.displayPrefab.name);
            GameObject display = UnityEngine.Object.Instantiate(def.displayPrefab);
            // Steps once before searching, so the rig has a frame to appear under the display.
            Game.Step();
            Assert.Contains(display.GetComponentsInChildren<Transform>(true), t => t.name == "WeiGeRig");
        }

        [Theory]
        [InlineData(80, 1)]
        [InlineData(300, 3)]
        public void WalkingForwardEarnsAFatBurnStackEveryTwentyMetresUpToThree(int steps, int stacks)
        {
            Game.Do($"move:0,1:{steps}");
            Assert.Equal(stacks, FatBurn);
        }

        [Fact]
        public void AirborneMovementEarnsNoFatBurn()
        {
            Game.Controls held = Game.ControlsOf(Game.Player);
            held.move = new Vector2(0f, 1f);
            // Jump is held for the whole 100 steps of forward movement, so most of the distance is
            // covered while airborne.
            held.moveSteps = held.held["jump"] = 100;
            Game.Step(100);
            // Covering more than 25 m while earning nothing shows airborne distance is not
            // counted.
            Assert.True(wei.transform.position.z > 25f);
            Assert.Equal(0, FatBurn);
        }

        [Theory]
        [InlineData(0, 38.4f)]
        [InlineData(80, 48f)]
        public void PrimaryThrowsAChairAtTheAimedEnemyForThreePointTwoOrFourWithFatBurn(int walk, float damage)
        {
            if (walk > 0) Game.Do($"move:0,1:{walk}");
            CharacterBody mob = Enemy(1f, wei.transform.position.z + 12f, 110f);
            Game.Do("aim:0.05,0,1");
            Game.Do("press:primary");
            Game.Step(20);
            // 38.4 is 3.2 x 12, and after walking 48 is 4 x 12. Throwing spends the stack, so the
            // count returns to 0.
            Assert.Equal(damage, DamageTo(mob).First());
            Assert.Equal(0, FatBurn);
            Assert.Equal(0.45f, Assert.IsType<StunState>(BodyState(mob)).stunDuration);
        }

        [Fact]
        public void PrimaryCyclesChairSofaTableFridgeLampWardrobe()
        {
            CharacterBody mob = Enemy(0f, 12f, 10000f);
            // 90 steps of primary throw at least seven pieces. The seven amounts are the six kinds
            // at 3.2, 3.2, 3.52, 2.88, 2.56 and 4.8 x 12, then the chair again, showing the cycle
            // wraps.
            Game.Do("press:primary:90");
            Game.Step(20);
            Assert.Equal(new[] { 38.4f, 38.4f, 42.24f, 34.56f, 30.72f, 57.6f, 38.4f }, DamageTo(mob).Take(7));
        }

        [Fact]
        public void EachFurnitureKindGivesItsStatus()
        {
            // Six mobs are spaced 30 m apart across x, so one piece's effect cannot reach a
            // neighbour.
            CharacterBody[] mobs = Enumerable.Range(0, 6).Select(i => Enemy(i * 30f - 75f, 70f, 10000f)).ToArray();
            for (int i = 0; i < 6; i++) Throw((FurnitureKind)i, mobs[i]);
            Game.Step(8);
            Assert.Equal(0.45f, Assert.IsType<StunState>(BodyState(mobs[0])).stunDuration);
            Assert.NotNull(mobs[2].GetComponent<DotController>());
            Assert.True(mobs[3].HasBuff(RoR2Content.Buffs.Slow80));
            Assert.Equal(1f, Assert.IsType<StunState>(BodyState(mobs[5])).stunDuration);
            // Sofa and lamp never stun, and the table is the only one of the tested kinds that
            // leaves a DotController.
            Assert.All(new[] { 1, 4 }, i => Assert.IsNotType<StunState>(BodyState(mobs[i])));
            Assert.All(new[] { 0, 1, 4, 5 }, i => Assert.Null(mobs[i].GetComponent<DotController>()));
        }

        [Fact]
        public void SofaSplashesWithinFourMetresAndLampChainsToTwoWithinSeven()
        {
            CharacterBody sofa = Enemy(-40f, 70f, 10000f), lamp = Enemy(40f, 70f, 10000f);
            // Near is 3 m from the sofa's target and far is 5 m, on either side of the 4 m splash
            // radius.
            CharacterBody near = Enemy(-37f, 70f, 10000f), far = Enemy(-35f, 70f, 10000f);
            // All three candidates are within 7 m of the lamp's target (3, 3 and 5 m), so the
            // two-target cap decides who is hit.
            CharacterBody[] chained = { Enemy(37f, 70f, 10000f), Enemy(43f, 70f, 10000f), Enemy(40f, 75f, 10000f) };
            Throw(FurnitureKind.Sofa, sofa);
            Throw(FurnitureKind.Lamp, lamp);
            Game.Step(8);
            // The splash is 55% of the sofa's 38.4, which is 21.12.
            Assert.Equal(new[] { 38.4f * 0.55f }, DamageTo(near).Select(d => (float)Math.Round(d, 2)));
            Assert.Empty(DamageTo(far));
            Assert.Equal(2, chained.Count(c => DamageTo(c).SequenceEqual(new[] { 16.9f })));
        }

        [Fact]
        public void MissedFurnitureLandsAndIsRemoved()
        {
            // Aiming below the horizon with no enemy makes the piece hit the floor.
            Game.Do("aim:0,-0.2,1");
            Game.Do("press:primary");
            Game.Step(60);
            WeiThrowActor piece = Assert.Single(Actors);
            // Lying near y 0.5 shows the piece came to rest on the ground, not floating or fallen
            // through.
            Assert.InRange(piece.transform.position.y, 0.4f, 0.6f);
            Game.Step(300);
            Assert.Empty(Actors);
        }

        [Fact]
        public void AutoFireLocksTheNearestEnemyWithoutAPress()
        {
            // Near is about 28 m away and far is 40 m. The first three hits, following chair,
            // sofa, table, all go to near.
            CharacterBody near = Enemy(20f, 20f, 10000f), far = Enemy(0f, 40f, 10000f);
            Game.Step(60);
            Assert.Equal(new[] { 38.4f, 38.4f, 42.24f }, DamageTo(near).Take(3));
            Assert.Empty(DamageTo(far));
        }

        [Theory]
        [InlineData(61f, false)]
        [InlineData(20f, true)]
        public void AutoFireThrowsNothingWithNoValidEnemy(float distance, bool wall)
        {
            if (wall) Wall(10f);
            Enemy(0f, distance, 10000f);
            Game.Step(60);
            Assert.Empty(Actors);
            Assert.Empty(hits);
        }

        [Theory]
        [InlineData(0, 72f)]
        [InlineData(80, 90f)]
        public void SecondaryCarriesTheNearestMobAndReleaseThrowsItHomingForSixOrSevenAndAHalf(int walk, float damage)
        {
            if (walk > 0) Game.Do($"move:0,1:{walk}");
            float z = wei.transform.position.z;
            // The mob to carry is 8 m ahead, and the homing target is 8 m right and 24 m ahead.
            CharacterBody mob = Enemy(0f, z + 8f, 10000f), target = Enemy(8f, z + 24f, 10000f);
            // Holding secondary for 10 steps grabs the mob. After the hold ends, turning the aim
            // to the target and waiting throws it there.
            Game.Do("press:secondary:10");
            Assert.Equal(mob.healthComponent, WeiThrowActor.HeldBy(wei));
            Assert.InRange(Vector3.Distance(mob.corePosition, wei.corePosition), 0.5f, 3f);
            Game.Do("aim:8,0,24");
            Game.Step(40);
            Assert.Null(WeiThrowActor.HeldBy(wei));
            // Both the target and the thrown mob take 6 x 12 = 72, or 7.5 x 12 = 90 after walking.
            Assert.Contains(damage, DamageTo(target));
            Assert.Contains(damage, DamageTo(mob));
            Assert.Equal(0, FatBurn);
        }

        [Theory]
        [InlineData("ally")]
        [InlineData("boss")]
        [InlineData("far")]
        public void SecondaryGrabsNoPlayerNoBossAndNothingBeyondTwentyFiveMetres(string who)
        {
            if (who == "ally") Game.SpawnPlayer("RiftRunner", new Vector3(0f, 0f, 5f));
            else Enemy(0f, who == "far" ? 27f : 5f, 10000f).isBoss = who == "boss";
            Game.Do("press:secondary:10");
            Assert.Null(WeiThrowActor.HeldBy(wei));
        }

        [Fact]
        public void GoingDownDropsTheCarriedMob()
        {
            // A second player is needed so the lethal hit downs WeiGe; alone it would die.
            Game.SpawnPlayer("RiftRunner", new Vector3(5f, 0f, 0f));
            CharacterBody mob = Enemy(0f, 8f, 10000f);
            Game.Do("press:secondary:5");
            Assert.NotNull(WeiThrowActor.HeldBy(wei));
            Game.Hurt(wei, 500f);
            Game.Step(3);
            Assert.True(DownedRescue.IsDowned(wei));
            Assert.Empty(Actors);
            Game.Step(30);
            // The dropped mob must fall to between 0.8 and 1 on y rather than staying where it was
            // held.
            Assert.InRange(mob.transform.position.y, 0.8f, 1f);
        }

        [Fact]
        public void UtilityMovesTwentyMetresAndItsDoorsCarryATeammate()
        {
            CharacterBody ally = Game.SpawnPlayer("RiftRunner", new Vector3(0f, 0f, -4f));
            Game.Do("press:utility");
            // The portal puts WeiGe 20 m ahead with its feet still at floor height.
            Assert.Equal(20f, wei.transform.position.z, 1);
            Assert.Equal(0f, wei.footPosition.y, 1);
            Assert.Equal(0, wei.skillLocator.utility.stock);
            Game.Do("as:2");
            // The ally starts 4 m behind and walks forward for 25 steps. Passing z 20 means it
            // went through the doors.
            Game.Do("move:0,1:25");
            Assert.True(ally.transform.position.z > 20f);
        }

        [Theory]
        [InlineData(10f, 0)]
        [InlineData(1f, 1)]
        public void WallsStopThePortalAndABlockedOneSpendsNothing(float wallZ, int stock)
        {
            // A wall at 10 m lets the portal open but stops WeiGe short of it, spending the charge
            // and leaving one pair. A wall at 1 m blocks it, so the charge stays and no pair
            // exists.
            Wall(wallZ);
            Game.Do("press:utility");
            Assert.InRange(wei.transform.position.z, wallZ - 2f, wallZ - 0.5f);
            Assert.Equal(stock, wei.skillLocator.utility.stock);
            Assert.Equal(1 - stock, WeiPortal.Pairs.Count);
        }

        [Fact]
        public void DoorsCloseAfterThreeSeconds()
        {
            Game.Do("press:utility");
            // Still open after 145 steps and gone after 155, which brackets 150 steps, or three
            // seconds.
            Game.Step(145);
            Assert.Single(WeiPortal.Pairs);
            Game.Step(10);
            Assert.Empty(WeiPortal.Pairs);
        }

        [Fact]
        public void AThrownPiecePassesThroughTheDoors()
        {
            Game.Do("press:utility");
            // Aiming backward sends the piece into the door behind WeiGe, and it comes out past z
            // 25.
            Game.Do("aim:0,0,-1");
            Game.Do("press:primary");
            Game.Step(40);
            Assert.True(Assert.Single(Actors).transform.position.z > 25f);
        }

        [Fact]
        public void SpecialSendsAHundredPiecesAtFiftyASecondForFourTimesEach()
        {
            // Auto-fire is disabled so only the special's pieces are counted.
            wei.GetComponent<WeiAutoFire>().enabled = false;
            CharacterBody mob = Enemy(0f, 15f, 10000f);
            Game.Do("press:special");
            Game.Step(49);
            // About 49 to 52 pieces after 49 steps, which is fifty a second.
            Assert.InRange(Actors.Length, 49, 52);
            Game.Step(150);
            Assert.Equal(100, DamageTo(mob).Length);
            // Expected total 48 x (16 x 6.3 + 4) = 5030.4, compared to one decimal place.
            Assert.Equal(48f * (16 * 6.3f + 4f), DamageTo(mob).Sum(), 1);
        }

        [Fact]
        public void SelectedPiecesRetargetWhenTheirTargetDies()
        {
            wei.GetComponent<WeiAutoFire>().enabled = false;
            // The targets sit 30 m ahead and 40 m behind, so a retarget means a full turn.
            CharacterBody ahead = Enemy(0f, 30f, 10000f), behind = Enemy(0f, -40f, 10000f);
            Game.Do("press:special");
            Game.Step(10);
            // Only pieces already heading forward, toward the enemy ahead, are tracked.
            WeiThrowActor[] chasing = Actors.Where(a => a.transform.forward.z > 0.9f).ToArray();
            Assert.NotEmpty(chasing);
            Game.Hurt(ahead, 1e6f);
            Game.Step(2);
            // Within 2 steps of the first target's death, each tracked piece must face the enemy
            // behind within about 25 degrees (a dot product above 0.9).
            Assert.All(chasing, a => Assert.True(Vector3.Dot(a.transform.forward, (behind.corePosition - a.transform.position).normalized) > 0.9f));
        }

        [Fact]
        public void ModelFurnitureDoorsAndFramesBuildWithoutAnException()
        {
            var lines = new List<string>();
            // A local log listener is used so only the lines logged while building are checked for
            // exceptions.
            Action<string> log = lines.Add;
            Engine.Logged += log;
            try
            {
                Enemy(0f, 15f, 10000f);
                Game.Do("press:utility");
                Game.Do("press:special");
                Game.Step(20);
            }
            finally { Engine.Logged -= log; }
            Assert.DoesNotContain(lines, l => l.Contains("Exception"));
            // Names of every object that holds at least one live component, each counted once.
            string[] names = Engine.LiveComponents().Select(c => c.gameObject).Distinct().Select(o => o.name).ToArray();
            Assert.Equal(2, names.Count(n => n == "WeiDoorFrame"));
            Assert.Contains("WeiGeRig", names);
            Assert.Contains("WeiAutomaticLock", names);
            Assert.Contains("WeiSelectionFrame", names);
            Assert.All(Actors, a => Assert.True(a.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
            // The barrage's pieces use six distinct meshes, so each furniture kind has its own.
            Assert.Equal(6, Actors.Select(a => a.GetComponent<MeshFilter>().sharedMesh).Distinct().Count());
        }
    }
}
