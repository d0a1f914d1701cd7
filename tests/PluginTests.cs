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
        private const string Id = Host.LocalId, Bob = "76561198000000002", ProfileFile = "BepInEx/config/den.repo.relics.personal.tsv";
        private readonly string home = Directory.GetCurrentDirectory();
        private readonly StringWriter log = new StringWriter();

        public PluginTests()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Console.SetOut(log);
        }
        public void Dispose()
        {
            foreach (GameObject g in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(g);
            PhotonNetwork.CurrentRoom = null;
            Directory.SetCurrentDirectory(home);
        }

        private void Start(string cfg = "[Loot]\nSpawnChancePercent = 100", string profile = null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/den.repo.relics.cfg", cfg + "\n");
            if (profile != null) File.WriteAllText(ProfileFile, profile);
            Host.Start();
        }
        private string Run(params string[] commands)
        {
            log.GetStringBuilder().Clear();
            foreach (string c in commands) Host.Run(c);
            return log.ToString();
        }
        private static int[] Levels() => File.ReadAllText(ProfileFile).Split('\t').Skip(2).Take(6).Select(int.Parse).ToArray();
        private static void Award(int sender, string id, string receipt) =>
            PhotonNetwork.Deliver(new EventData { Code = 185, Sender = sender, CustomData = new object[] { "den.relics.award.v2", id, 0, receipt } }, 1);

        [Fact]
        public void StartPatchesTheGameAndWritesTheConfig()
        {
            Host.Start();
            Assert.Contains("[Info:REPO Relics] REPO Relics initialized; supported mask=63", log.ToString());
            Assert.True(Harmony.HasAnyPatches("den.repo.relics"));
            string cfg = File.ReadAllText("BepInEx/config/den.repo.relics.cfg");
            Assert.Contains("Enabled = True", cfg);
            Assert.Contains("SpawnChancePercent = 20", cfg);
        }
    }
}
