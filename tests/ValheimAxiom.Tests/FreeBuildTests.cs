using UnityEngine;
using Xunit;

namespace ValheimAxiom.Tests
{
    public class FreeBuildTests
    {
        private const string Rules = "[FreeBuild]\nRespectVanillaBuildRules = {0}\nNoStability = {1}\nIgnoreHeightLimit = {2}\nFreeRequirements = true\n";

        [Fact]
        public void WithFreeBuildOnThePatchesAnswerTheGamesChecks()
        {
            Assert.Equal(new object[] { true, true, true, true, Player.PlacementStatus.Valid }, Checks(vanillaRules: false));
            // Ignoring the height limit alone also holds the wall up.
            Assert.True((bool)Checks(vanillaRules: false, noStability: false, ignoreHeightLimit: true)[0]);
        }

        [Fact]
        public void WithVanillaRulesTheGameAnswersItself()
        {
            Assert.Equal(new object[] { false, false, false, false, Player.PlacementStatus.PrivateZone }, Checks(vanillaRules: true));
        }

        // Support, removal, requirements and build checks of a stone wall nobody placed, hanging in the air with no stonecutter near,
        // inside another player's ward that also covers the spot the player aims at.
        private static object[] Checks(bool vanillaRules, bool noStability = true, bool ignoreHeightLimit = false)
        {
            Game.Start(config: string.Format(Rules, vanillaRules, noStability, ignoreHeightLimit));
            GameObject ward = new GameObject("ward");
            ward.AddComponent<Piece>();
            ward.AddComponent<PrivateArea>().m_radius = 40f;
            Piece wall = ZNetScene.instance.Instantiate(ZNetScene.instance.GetPrefab("stone_wall_2x1"), new Vector3(0f, 10f, 0f), Quaternion.identity).GetComponent<Piece>();
            WearNTear wear = wall.GetComponent<WearNTear>();
            Player player = Player.m_localPlayer;
            Game.Frames(30);
            return new object[] { wear.HaveSupport(), player.CheckCanRemovePiece(wall), player.HaveRequirements(wall), player.CheckCanBuild(wall, Vector3.zero), player.m_placementStatus };
        }
    }
}
