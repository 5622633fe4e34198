/*
 * Runs a scripted game with one JieGe player and checks the survivor's registration and each
 * skill. Each test presses keys, steps the simulation, then reads back health lost, buff counts
 * and the live sword components. The constructor spawns the body at the origin, zeroes its crit
 * chance so hits land at their plain value, and steps five times before any test acts. The
 * property helpers read the flight state machine, the planted-swords buff and the live
 * JieAzureSword components. Expected damage is written as products of 12 so that each sum can be
 * traced.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RiftSurvivor.Tests
{
    public sealed class JieGeTests : RunTest
    {
        readonly CharacterBody jie;

        public JieGeTests()
        {
            jie = Game.SpawnPlayer("JieGe", Vector3.zero);
            jie.baseCrit = 0f;
            Game.Step(5);
        }

        static void Aim(float x, float y, float z) => Game.Do($"aim:{x},{y},{z}");
        /// <summary>
        /// This is true only while the state machine named JieFlight is in JieHover. The jump and
        /// dash tests use it to tell a mounted body from one on foot.
        /// </summary>
        bool Hovering => EntityStateMachine.FindByCustomName(jie.gameObject, "JieFlight").state is JieHover;
        int Planted => jie.GetBuffCount(BuffCatalog.FindBuffIndex("JiePlantedSwords"));
        /// <summary>
        /// It takes a new snapshot array on each read, so an array read before Game.Step does not
        /// follow later spawns or removals.
        /// </summary>
        static JieAzureSword[] Blades => Engine.LiveComponents().OfType<JieAzureSword>().ToArray();

        [Fact]
        public void RegistersJieGeBodyMasterAndDisplay()
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef("JieGe");
            CharacterBody chart = def.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal("JieGeBody", def.bodyPrefab.name);
            Assert.Equal("JIEGE_NAME", chart.baseNameToken);
            Assert.NotEqual("JIEGE_SUBTITLE", Language.GetString(chart.subtitleNameToken));
            Assert.Equal((100f, 30f), (chart.baseMaxHealth, chart.levelMaxHealth));
            Assert.Equal("JieGeMonsterMaster", MasterCatalog.FindMasterForBody(def.bodyPrefab).name);
            Assert.Equal("JieGeDisplay", def.displayPrefab.name);
            Assert.NotNull(def.displayPrefab.GetComponentInChildren<JieModel>(true));
            // Health 100 and speed 7 × 2.7 = 18.9 are compared through Near(0.01f).
            Assert.Equal((100f, 7f * 2.7f), (jie.healthComponent.health, jie.moveSpeed), new Near(0.01f));
        }

        [Fact]
        public void AirJumpMountsTheSwordAndFliesAlongTheAimAtFlightSpeed()
        {
            // The first press leaves the ground. The second press comes ten steps later, in the
            // air, and that air jump mounts the sword.
            Game.Do("press:jump");
            Game.Step(10);
            Game.Do("press:jump");
            Assert.True(Hovering);
            Aim(1, 0, 0);
            float height = jie.transform.position.y;
            Game.Do("move:0,1:10");
            // With moveSpeed 18.9 the x speed must lie between 39.69 and 41.58. A level aim must
            // keep the height equal to two decimals while moving.
            Assert.InRange(jie.characterMotor.velocity.x, jie.moveSpeed * 2.1f, jie.moveSpeed * 2.2f);
            Assert.Equal(height, jie.transform.position.y, 2);
        }

        [Theory]
        [InlineData(1, false), InlineData(15, true)]
        public void GroundJumpDoesNotMountAndOnlyAShortTapDismounts(int hold, bool riding)
        {
            // A jump from the ground never mounts, and the air jump then does. The third press
            // decides the case: held 1 step it dismounts, and held 15 steps the body keeps riding.
            Game.Do("press:jump");
            Assert.False(Hovering);
            Game.Step(10);
            Game.Do("press:jump");
            Game.Step(5);
            Game.Do($"press:jump:{hold}");
            Game.Step(5);
            Assert.Equal(riding, Hovering);
        }

        [Fact]
        public void DrawHomesOnTheEnemyNearTheAimForOnePointSixAndLodges()
        {
            CharacterBody enemy = Enemy(3f, 15f);
            Game.Step();
            Game.Do("press:primary");
            Game.Step(30);
            // The enemy sits 3 off the forward line at 15, so the blade must home to hit it. The
            // expected loss is 12 × 1.6 = 19.2, compared to one decimal place, and the single live
            // blade must report that enemy's health component.
            Assert.Equal(12f * 1.6f, Lost(enemy), 1);
            Assert.Equal(1, Planted);
            Assert.Equal(enemy.healthComponent, Assert.Single(Blades).AttachedHealth);
        }

        [Fact]
        public void AtMostNineBladesStayPlanted()
        {
            Aim(0, -1, 1);
            // Aiming down and ahead makes each blade land close by. Primary is held for 30 steps,
            // yet both the buff count and the live blades must stop at 9.
            Game.Do("press:primary:30");
            Game.Step(10);
            Assert.Equal(9, Planted);
            Assert.Equal(9, Blades.Length);
        }

        [Fact]
        public void ABladeWithNoTargetInRangeFliesStraight()
        {
            // The only enemy, 70 ahead and 5 to the side, must not draw the blade. The blade keeps
            // the x and y of the starting core position and passes z 15.
            Enemy(5f, 70f);
            Game.Step();
            Vector3 start = jie.corePosition;
            Game.Do("press:primary");
            Game.Step(20);
            Vector3 blade = Assert.Single(Blades).transform.position;
            Assert.Equal((start.x, start.y), (blade.x, blade.y), new Near(0.01f));
            Assert.True(blade.z > 15f);
        }

        [Fact]
        public void AWorldHitPlantsTheBladeWhereItLands()
        {
            Aim(0, -1, 1);
            Game.Do("press:primary");
            Game.Step(5);
            Vector3 landed = Assert.Single(Blades).transform.position;
            Game.Step(50);
            Assert.Equal(1, Planted);
            // The position taken 5 steps after the throw must still hold 50 steps later, so a
            // blade that strikes the world stays fixed where it landed.
            Assert.Equal(landed, Assert.Single(Blades).transform.position);
        }

        [Fact]
        public void RecallFliesEveryBladeBackHittingEnemiesOnThePath()
        {
            Aim(0, -0.08f, 1);
            // Holding primary for 6 steps plants three blades in the ground a little ahead, the
            // same count the dying-victim test asserts.
            Game.Do("press:primary:6");
            Game.Step(30);
            CharacterBody near = Enemy(0f, 5f, 1000f), far = Enemy(0.3f, 7f, 1000f);
            Game.Step();
            Game.Do("press:secondary");
            Game.Step(40);
            // Each of the three returning blades hits both enemies once: 3 × 12 × 1.8 = 64.8.
            // Precision 0 compares both values rounded to whole numbers.
            Assert.Equal(3 * 12f * 1.8f, Lost(near), 0);
            Assert.Equal(3 * 12f * 1.8f, Lost(far), 0);
            Assert.Equal(0, Planted);
            Assert.Empty(Blades);
            // The recall spends the only stock, and since neither 1000-health enemy dies, the
            // stock is not refilled.
            Assert.Equal(0, jie.skillLocator.secondary.stock);
        }

        [Fact]
        public void RecallIsNotReadyWithNoBladePlanted()
        {
            // With nothing planted the skill is not ready. Pressing it must keep the stock at 1
            // and leave the Weapon machine in Idle.
            Assert.False(jie.skillLocator.secondary.IsReady());
            Game.Do("press:secondary");
            Game.Step(5);
            Assert.Equal(1, jie.skillLocator.secondary.stock);
            Assert.IsType<EntityStates.Idle>(EntityStateMachine.FindByCustomName(jie.gameObject, "Weapon").state);
        }

        [Fact]
        public void RecallStrikesEachEnemyOnceABladeAndAKillRefillsIt()
        {
            CharacterBody tough = Enemy(0f, 10f, 1000f);
            Game.Step();
            Game.Do("press:primary");
            Game.Step(30);
            Game.Do("press:secondary");
            Game.Step(40);
            // The blade lodged in the tough enemy strikes it only once more on recall, so the
            // total is 19.2 + 21.6 = 40.8.
            Assert.Equal(12f * 1.6f + 12f * 1.8f, Lost(tough), 0);
            Assert.Equal(0, jie.skillLocator.secondary.stock);
            Game.Step(200);
            // The weak enemy has 30 health. The draw takes 19.2, leaving 10.8, and the recall's
            // 21.6 kills it, so the stock must come back to 1.
            CharacterBody weak = Enemy(10f, 0f, 30f);
            Aim(1, 0, 0);
            Game.Step();
            Game.Do("press:primary");
            Game.Step(30);
            Game.Do("press:secondary");
            Game.Step(5);
            Assert.False(weak.healthComponent.alive);
            Assert.Equal(1, jie.skillLocator.secondary.stock);
        }

        [Theory]
        [InlineData(null, 16f), InlineData(8f, 7f), InlineData(1f, 0f)]
        public void DashBlinksUpToSixteenMetresStopsAtWallsAndAlwaysMounts(float? wall, float reached)
        {
            if (wall.HasValue)
            {
                // The wall is a 10 × 10 × 1 box on the world layer, centred at z = wall, so its
                // near face is at wall − 0.5. The body must stop at 7 for a wall at 8 and at 0 for
                // a wall at 1. With no wall it reaches the full 16.
                var box = new GameObject("Wall") { layer = LayerIndex.world.intVal };
                box.transform.position = new Vector3(0f, 0f, wall.Value);
                box.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 1f);
            }
            Game.Do("press:utility");
            Assert.Equal(reached, jie.transform.position.z, 1);
            Assert.True(Hovering);
            Assert.Equal(0, jie.skillLocator.utility.stock);
        }

        [Fact]
        public void StormRainsHundredSwordsOnTheSealThenTheHeavenSwordWithAHudClock()
        {
            CharacterBody sealedOne = Enemy(0f, 20f, 100000f);
            Game.Step();
            Game.Do("press:special");
            Game.Step(20);
            // Twenty steps in, a HUD text must start with 施放 5., the clock shown while the storm
            // runs.
            Assert.Contains(HudTexts(), t => t.StartsWith("施放 5."));
            Game.Step(310);
            // The expected loss is 100 swords at 12 × 2 = 24 each plus 12 × 18 = 216 for the
            // heaven sword, giving 2616. Precision 10 means ten decimal places, so the sum must
            // match almost exactly.
            Assert.Equal(100 * 12f * 2f + 12f * 18f, Lost(sealedOne), 10);
            // Once the storm ends, no HUD text may start with 施放, so the clock must be gone.
            Assert.DoesNotContain(HudTexts(), t => t.StartsWith("施放"));
        }

        static IEnumerable<string> HudTexts() =>
            HUD.instancesList.SelectMany(h => h.GetComponentsInChildren<Text>()).Select(t => t.text).ToArray();

        [Fact]
        public void StormKeepsTheSealWhileItLivesThenTurnsToTheOthers()
        {
            CharacterBody sealedOne = Enemy(0f, 30f), nearer = Enemy(6f, 4f, 100000f);
            Game.Step();
            Game.Do("press:special");
            while (sealedOne.healthComponent.alive) Game.Step();
            Assert.Equal(0f, Lost(nearer));
            Game.Step(330);
            // 95 × 24 + 216 = 2496: the swords still to fall after the seal died, plus the heaven
            // sword, all go to the remaining enemy.
            Assert.Equal(95 * 12f * 2f + 12f * 18f, Lost(nearer), 10);
        }

        [Fact]
        public void StormStopsWhenTheCasterGoesDown()
        {
            Game.SpawnPlayer("RiftRunner", new Vector3(20f, 0f, 0f));
            CharacterBody enemy = Enemy(0f, 20f);
            Game.Step();
            Game.Do("press:special");
            Game.Step(15);
            Game.Hurt(jie, 1000f);
            // The 1000 hit downs JieGe without killing it. After that the enemy must lose nothing,
            // and no JieGoldVolley component may stay on the body.
            Assert.True(DownedRescue.IsDowned(jie) && jie.healthComponent.alive);
            Game.Step(330);
            Assert.Equal(0f, Lost(enemy));
            Assert.Empty(jie.GetComponents<JieGoldVolley>());
        }

        [Fact]
        public void BladesInAVictimThatDiesFreezeAndStayPlanted()
        {
            CharacterBody enemy = Enemy(0f, 10f, 1000f);
            Game.Step();
            Game.Do("press:primary:6");
            Game.Step(30);
            Vector3[] poses = Blades.Select(b => b.transform.position).ToArray();
            Game.Hurt(enemy, 5000f);
            // The dead enemy is moved 5 up after the kill to show its blades no longer follow it.
            // All three blades keep their positions and stay counted.
            enemy.transform.position += Vector3.up * 5f;
            Game.Step(10);
            Assert.Equal(3, Planted);
            Assert.Equal(poses, Blades.Select(b => b.transform.position).ToArray());
        }

        [Fact]
        public void VisualsBuildTheirObjectsWithoutAnException()
        {
            var lines = new List<string>();
            // Collects every engine log line during the run. The handler is removed in finally, so
            // later tests do not add to this list.
            Engine.Logged += lines.Add;
            try
            {
                Enemy(0f, 20f, 100000f);
                Game.Step(5);
                Assert.True(GameObject.Find("JieGoldSeal").activeSelf);
                Game.Do("press:primary");
                Game.Step(2);
                // Two steps after a draw, the first blade's AzureBlade child must already hold a
                // mesh with vertices.
                Assert.NotEmpty(Blades[0].transform.Find("AzureBlade").GetComponent<MeshFilter>().sharedMesh.vertices);
                Game.Do("press:special");
                Game.Step(40);
                foreach (string name in new[] { "JieGeRig", "JieNineSwordReserve", "SwordImmortalDharmaBody", "GoldenBlade" })
                    Assert.NotNull(GameObject.Find(name));
                Game.Step(300);
                // The 300 further steps let the storm run to its end before the log is searched
                // for exceptions.
                Assert.DoesNotContain(lines, l => l.Contains("Exception"));
            }
            finally { Engine.Logged -= lines.Add; }
        }
    }
}
