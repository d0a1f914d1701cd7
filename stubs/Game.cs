// Stand-in for the game's own classes, named as the plugin names them: the run, its stats and saves, the players.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Keeps the run in memory: ChangeLevel moves levelCurrent from Level to Shop to Lobby and back to
/// Level (Lobby Menu also goes to Level, and any failure returns to Lobby Menu), then loads the
/// scene of that name. StatsManager's Awake gathers its six upgrade tables, keyed by Steam ID, by
/// reflection; saving writes them as tab-separated lines under a saves folder, and loading reads
/// them back. PunManager edits those tables, or a player's live slot, locally with no network call.
/// Each singleton is set only in its own Awake.
/// </summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public string levelCurrent = "Lobby Menu";
    public bool levelGenDone;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        levelCurrent = _levelFailed ? "Lobby Menu" : levelCurrent == "Level" ? "Shop" : levelCurrent == "Shop" ? "Lobby" : "Level";
        levelGenDone = false;
        SceneManager.LoadScene(levelCurrent);
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent == "Level";
    public static bool RunIsShop() => RunManager.instance.levelCurrent == "Shop";
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == "Lobby";
    public static bool RunIsLobbyMenu() => RunManager.instance.levelCurrent == "Lobby Menu";
    public static bool LevelGenDone() => RunManager.instance.levelGenDone;
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public string saveFileCurrent = "save";
    private void Awake()
    {
        instance = this;
        foreach (FieldInfo f in GetType().GetFields().Where(f => f.FieldType == typeof(Dictionary<string, int>)))
            dictionaryOfDictionaries[f.Name] = (Dictionary<string, int>)f.GetValue(this);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        saveFileCurrent = fileName;
        Directory.CreateDirectory("saves");
        File.WriteAllLines(Path.Combine("saves", fileName), dictionaryOfDictionaries.SelectMany(d => d.Value.Select(v => d.Key + "\t" + v.Key + "\t" + v.Value)));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileSave() => SaveGame(saveFileCurrent);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        string[] lines = File.ReadAllLines(Path.Combine("saves", fileName));
        saveFileCurrent = fileName;
        foreach (Dictionary<string, int> d in dictionaryOfDictionaries.Values) d.Clear();
        foreach (string[] p in lines.Select(l => l.Split('\t'))) dictionaryOfDictionaries[p[0]][p[1]] = int.Parse(p[2]);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        foreach (Dictionary<string, int> d in dictionaryOfDictionaries.Values) d.Clear();
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() { instance = this; }
    public void UpgradePlayerGrabRange(string _steamID, int value = 1) => Add(StatsManager.instance.playerUpgradeRange, _steamID, value);
    public void UpgradePlayerThrowStrength(string _steamID, int value = 1) => Add(StatsManager.instance.playerUpgradeThrow, _steamID, value);
    public void UpgradePlayerExtraJump(string _steamID, int value = 1) => Add(StatsManager.instance.playerUpgradeExtraJump, _steamID, value);
    public void UpgradePlayerTumbleLaunch(string _steamID, int value = 1) => Add(StatsManager.instance.playerUpgradeLaunch, _steamID, value);
    public void UpgradePlayerCrouchRest(string _steamID, int value = 1) => Add(StatsManager.instance.playerUpgradeCrouchRest, _steamID, value);
    public void UpgradePlayerTumbleClimb(string _steamID, int value = 1) => Add(StatsManager.instance.playerUpgradeTumbleClimb, _steamID, value);
    public void UpdateGrabRangeRightAway(string _steamID, int value) => Live(_steamID, 0, value);
    public void UpdateThrowStrengthRightAway(string _steamID, int value) => Live(_steamID, 1, value);
    public void UpdateExtraJumpRightAway(string _steamID, int value) => Live(_steamID, 2, value);
    public void UpdateTumbleLaunchRightAway(string _steamID, int value) => Live(_steamID, 3, value);
    public void UpdateCrouchRestRightAway(string _steamID, int value) => Live(_steamID, 4, value);
    public void UpdateTumbleClimbRightAway(string _steamID, int value) => Live(_steamID, 5, value);
    private static void Add(Dictionary<string, int> stat, string id, int value)
    {
        stat.TryGetValue(id, out int c);
        stat[id] = c + value;
    }
    private static void Live(string id, int skill, int value)
    {
        foreach (PlayerAvatar a in SemiFunc.PlayerGetAll()) if (a.steamID == id) a.live[skill] = value;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string steamID;
    public string playerName;
    public readonly int[] live = new int[6];
}

public class ValuableObject : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}
