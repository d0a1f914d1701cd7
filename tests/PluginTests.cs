/*
 * Drives the example host through typed commands, as a player at the console would, and checks
 * what the plugin logs and draws, the config and profile files it writes, and the Photon
 * properties and events it sets. Console output goes to a StringWriter that each Run clears, so a
 * returned string holds only that batch's output. Every test runs in its own temporary working
 * directory. Dispose destroys all objects and leaves the room, because the stubbed engine and
 * network keep their state in statics, and for the same reason parallel runs are disabled.
 */
using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using RepoRelics.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoRelics.Tests
{
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Bob is a second player's id; ProfileFile is relative to the per-test working directory.
        /// </summary>
        private const string Id = Host.LocalId, Bob = "76561198000000002", ProfileFile = "BepInEx/config/den.repo.relics.personal.tsv";
        private readonly string home = Directory.GetCurrentDirectory();
        private readonly StringWriter log = new StringWriter();

        public PluginTests()
        {
            // Relative paths for the config, profile and saves then land in a fresh, empty
            // directory.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Console.SetOut(log);
        }
        public void Dispose()
        {
            // Destroys kept objects too, so the next test's Host.Start builds a fresh scene and
            // its Awake calls set the static instances again.
            foreach (GameObject g in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(g);
            PhotonNetwork.CurrentRoom = null;
            Directory.SetCurrentDirectory(home);
        }

        /// <summary>
        /// The default config sets the spawn chance to 100 so each level picks a relic; the file is
        /// written before Host.Start so the plugin reads it when it loads.
        /// </summary>
        private void Start(string cfg = "[Loot]\nSpawnChancePercent = 100", string profile = null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/den.repo.relics.cfg", cfg + "\n");
            if (profile != null) File.WriteAllText(ProfileFile, profile);
            Host.Start();
        }
        private string Run(params string[] commands)
        {
            // Only output from these commands is returned.
            log.GetStringBuilder().Clear();
            foreach (string c in commands) Host.Run(c);
            return log.ToString();
        }
        /// <summary>
        /// Reads the six levels after the first entry's id and version fields; the trailing tab on
        /// each line keeps the next line from joining the sixth value.
        /// </summary>
        private static int[] Levels() => File.ReadAllText(ProfileFile).Split('\t').Skip(2).Take(6).Select(int.Parse).ToArray();
        /// <summary>
        /// An award for the given id at level 0, as if raised by sender and delivered to the local
        /// actor 1.
        /// </summary>
        private static void Award(int sender, string id, string receipt) =>
            PhotonNetwork.Deliver(new EventData { Code = 185, Sender = sender, CustomData = new object[] { "den.relics.award.v2", id, 0, receipt } }, 1);

        [Fact]
        public void StartPatchesTheGameAndWritesTheConfig()
        {
            Host.Start();
            // With no cfg written, the plugin writes its defaults, so the chance here is 20 and
            // not the helper's 100.
            Assert.Contains("[Info:REPO Relics] REPO Relics initialized; supported mask=63", log.ToString());
            Assert.True(Harmony.HasAnyPatches("den.repo.relics"));
            string cfg = File.ReadAllText("BepInEx/config/den.repo.relics.cfg");
            Assert.Contains("Enabled = True", cfg);
            Assert.Contains("SpawnChancePercent = 20", cfg);
        }

        [Fact]
        public void RelicSpawnsOnAValuableOutsideTheTruck()
        {
            Start();
            // A valuable in the truck leaves no candidate; then three "next" go Level, Shop,
            // Lobby, Level, and the scene load has destroyed a, leaving only b.
            Assert.Contains("No suitable relic candidates", Run("room r", "next", "valuable a 0 0 5", "truck a", "gen", "wait 4"));
            Assert.Contains("Relic selected: b", Run("next", "next", "next", "valuable b 0 0 5", "gen", "wait 4"));
            Assert.Contains("A relic is hidden in this stage!", Run("look"));
            // The room property holds the chosen valuable's ViewID, which PhotonView.Find maps
            // back to the object.
            Assert.Equal("b", PhotonView.Find((int)PhotonNetwork.CurrentRoom.CustomProperties["den.relics.object.v2"]).name);
        }

        [Fact]
        public void NoRelicAtChanceZero()
        {
            Start("[Loot]\nSpawnChancePercent = 0");
            Assert.DoesNotContain("Relic selected", Run("next", "valuable a 0 0 5", "gen", "wait 4"));
        }

        [Fact]
        public void MarkerShowsOnTheRelicWithinTwelveMetresUntilItIsInTheTruck()
        {
            Start();
            string near = Run("next", "valuable a 0 0 5", "gen", "wait 4", "look");
            Assert.Contains("Light RepoRelics_LocalGoldGlow on a at (0.00, 0.00, 5.00) Point", near);
            Assert.Contains("RELIC  5.0m", near);
            // From z = -8 the relic at z = 5 is 13 m away, beyond twelve metres, so the marker
            // goes.
            Assert.DoesNotContain("RELIC  ", Run("camera 0 0 -8", "wait 1", "look"));
            // Once the relic is in the truck, both the marker and the glow light are gone, though
            // it is only 5 m away.
            string loaded = Run("camera 0 0 0", "truck a", "wait 1", "look");
            Assert.DoesNotContain("RELIC  ", loaded);
            Assert.DoesNotContain("Light", loaded);
        }

        [Fact]
        public void AwardNeedsTheRelicInTheTruckOnACompletedStage()
        {
            Start();
            // Leaving the level with the relic outside the truck gives no award.
            Assert.DoesNotContain("RELIC RECOVERED", Run("next", "valuable a 0 0 5", "gen", "wait 4", "next"));
            Run("next", "next", "valuable b 0 0 5", "gen", "wait 4", "truck b");
            // A failed change, with the relic loaded, still writes no profile.
            RunManager.instance.ChangeLevel(true, true);
            Assert.False(File.Exists(ProfileFile));
            // With the relic in the truck on a completed stage, the award adds exactly one level
            // in all.
            Assert.Contains("RELIC RECOVERED: You gained", Run("next", "valuable c 0 0 5", "gen", "wait 4", "truck c", "next"));
            Assert.Equal(1, Levels().Sum());
        }

        [Fact]
        public void RemoteWinnerGetsTheAwardEvent()
        {
            Start(profile: Id + "\tv2\t1000\t1000\t1000\t1000\t1000\t1000\t\n");
            string o = Run("room r", "player 2 " + Bob + " Bob", "next", "valuable a 0 0 5", "gen", "wait 4", "truck a", "next");
            // The remote winner's award appears in player 2's queue, printed by Host.Run, with a
            // level from 0 to 5 and a 32-digit hex receipt.
            Assert.Matches("player 2 received event 185 from 1: den.relics.award.v2 " + Bob + " [0-5] [0-9a-f]{32}\n", o);
            Assert.Contains("|RELIC RECOVERED: Bob gained", (string)PhotonNetwork.CurrentRoom.CustomProperties["den.relics.result.v2"]);
        }

        [Fact]
        public void AwardReceiptCountsOnceAndOnlyFromTheMasterForThisPlayer()
        {
            Start();
            // Actor 2 is made master, so only awards sent as from actor 2 should count.
            Run("room r 2", "wait 1");
            string receipt = Guid.NewGuid().ToString("N");
            // The second copy repeats the receipt, the third comes from a non-master and the
            // fourth names another id; only the first adds a level.
            Award(2, Id, receipt);
            Award(2, Id, receipt);
            Award(3, Id, Guid.NewGuid().ToString("N"));
            Award(2, Bob, Guid.NewGuid().ToString("N"));
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 0 }, Levels());
            Assert.Contains("PERMANENT SKILL: Long Arm Lv.1", Run("wait 1", "look"));
            // After a frame, the local skills property carries the new level.
            Assert.Equal(Id + ",1,0,0,0,0,0,63", PhotonNetwork.LocalPlayer.CustomProperties["den.relics.skills.v2"]);
        }

        [Theory]
        [InlineData(Id + "\t4", "Lv.1 Air Step")]
        [InlineData(Id + "\tv2\t0\t2\t0\t0\t0\t0\t", "Lv.2 Power Throw")]
        public void ProfileFileLoadsOldAndV2LinesSkipsBadOnesAndKeepsABackup(string line, string shown)
        {
            // The first line is the case under test; it is followed by lines the test expects to
            // be skipped and by Bob's entry, which must survive at the end of the rewritten file.
            string file = line + "\n" + Id + "\t64\n" + Id + "\tv2\t9\t-1\t0\t0\t0\t0\t\n" + Bob + "\tv2\t0\t0\t3\t0\t0\t0\t\n";
            Start(profile: file);
            Assert.Contains(shown, Run("key F5", "look"));
            // Award 0 raises the first slot to 1 and rewrites the file; the .bak copy keeps the
            // file exactly as it was before.
            Run("room r", "award 0");
            Assert.Equal(1, Levels()[0]);
            Assert.EndsWith("\n" + Bob + "\tv2\t0\t0\t3\t0\t0\t0\t\n", File.ReadAllText(ProfileFile));
            Assert.Equal(file, File.ReadAllText(ProfileFile + ".bak"));
        }

        [Fact]
        public void OwnedLevelsOfEveryPlayerLandInTheStats()
        {
            Start(profile: Id + "\tv2\t2\t0\t0\t0\t0\t0\t\n");
            // Bob's levels 0 3 give him throw level 3 in the stats once the level is generated.
            Run("room r", "player 2 " + Bob + " Bob 0 3", "next", "gen", "wait 2");
            Assert.Equal(2, StatsManager.instance.playerUpgradeRange[Id]);
            Assert.Equal(3, StatsManager.instance.playerUpgradeThrow[Bob]);
            Assert.Equal(2, PlayerAvatar.instance.live[0]);
        }

        [Fact]
        public void SavesLackRelicLevelsAndLoadsApplyThemAfresh()
        {
            Start(profile: Id + "\tv2\t2\t0\t0\t0\t0\t0\t\n");
            Run("next", "gen", "wait 2", "save s1");
            // The save holds 0 for the local range although the stats hold 2, so relic levels are
            // kept out of saves.
            Assert.Equal("playerUpgradeRange\t" + Id + "\t0\n", File.ReadAllText("saves/s1"));
            Assert.Equal(2, StatsManager.instance.playerUpgradeRange[Id]);
            File.Delete("saves/s1");
            // SaveFileSave rewrites the file under the name remembered from the last SaveGame.
            StatsManager.instance.SaveFileSave();
            Assert.Equal("playerUpgradeRange\t" + Id + "\t0\n", File.ReadAllText("saves/s1"));
            Run("load s1", "wait 1");
            // Load and reset clear the stats, and a frame later the relic level is back.
            Assert.Equal(2, StatsManager.instance.playerUpgradeRange[Id]);
            Run("reset", "wait 1");
            Assert.Equal(2, StatsManager.instance.playerUpgradeRange[Id]);
        }

        [Fact]
        public void F5TogglesTheSkillListAndTheHintShowsInTheLobbyMenu()
        {
            Start();
            Assert.Contains("F5: Relic Skill List", Run("wait 1", "look"));
            // Each F5 press toggles the list, so the second press hides it again.
            Assert.Contains("Lv.0 Long Arm", Run("key F5", "look"));
            Assert.DoesNotContain("Lv.0", Run("key F5", "look"));
        }

        [Fact]
        public void RoomGetsTheProfileAndResetPropertiesAndAMasterChangeSuspends()
        {
            Start();
            Run("room r", "wait 1");
            // Joining a room publishes the local profile and resets the room's relic properties.
            Assert.Equal(Id + ",0,0,0,0,0,0,63", PhotonNetwork.LocalPlayer.CustomProperties["den.relics.skills.v2"]);
            Assert.Equal(0, PhotonNetwork.CurrentRoom.CustomProperties["den.relics.object.v2"]);
            Assert.Equal("", PhotonNetwork.CurrentRoom.CustomProperties["den.relics.result.v2"]);
            // Moving the master away and back leaves relic spawning suspended for the next level.
            Assert.DoesNotContain("Relic selected", Run("master 2", "wait 1", "master 1", "next", "valuable a 0 0 5", "gen", "wait 4"));
        }

        [Fact]
        public void DisabledPluginDoesNothing()
        {
            Start("[General]\nEnabled = false\n[Loot]\nSpawnChancePercent = 100");
            // With Enabled false, no output mentions a relic at all.
            Assert.DoesNotContain("Relic", Run("next", "valuable a 0 0 5", "gen", "wait 4", "look"));
        }
    }
}
