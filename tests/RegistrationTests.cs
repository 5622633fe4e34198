/*
 * Checks that each of the four survivors is registered. Each must be in the survivor catalog, its
 * body prefab must be among all body prefabs, and a master must exist for that body. Its four
 * skill slots must each hold a skill whose name token is set and translates to text other than the
 * token itself.
 */
using RoR2;
using Xunit;

namespace RiftSurvivor.Tests
{
    public sealed class RegistrationTests : RunTest
    {
        [Theory]
        [InlineData("RiftRunner"), InlineData("Xiaohei"), InlineData("JieGe"), InlineData("WeiGe")]
        public void AwakeRegistersEachSurvivorWithBodyMasterAndFourNamedSkills(string name)
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef(name);
            Assert.NotNull(def);
            Assert.Contains(def.bodyPrefab, BodyCatalog.allBodyPrefabs);
            Assert.NotNull(MasterCatalog.FindMasterForBody(def.bodyPrefab));
            SkillLocator locator = def.bodyPrefab.GetComponent<SkillLocator>();
            foreach (GenericSkill slot in new[] { locator.primary, locator.secondary, locator.utility, locator.special })
            {
                Assert.NotNull(slot.skillDef);
                Assert.False(string.IsNullOrEmpty(slot.skillDef.skillNameToken));
                Assert.NotEqual(slot.skillDef.skillNameToken, Language.GetString(slot.skillDef.skillNameToken));
            }
        }
    }
}
