/*
 * Adds a chance-based relic to level stages and turns its recovery into a permanent skill level
 * for one player. The host picks one valuable per scene and marks it for every client through a
 * room property. When a completed level changes while that valuable is in the truck, the host
 * awards one random skill increment to a random eligible player. Each player keeps their own
 * levels in a local tab-separated file and publishes them as a player property, and the host adds
 * them into the game's upgrade dictionaries once per second. Harmony hooks around saving, loading
 * and resetting remove those additions while the game's code runs, then put them back, and any
 * mismatch sets blocked, which is never cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoRelics
{
    [BepInPlugin("den.repo.relics", "REPO Relics", "0.2.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Room and player property keys and the award tag; host and clients must use identical
        /// strings for properties and awards to be recognised.
        /// </summary>
        private const string ProfileKey = "den.relics.skills.v2";
        private const string RelicKey = "den.relics.object.v2";
        private const string ResultKey = "den.relics.result.v2";
        private const string AwardTag = "den.relics.award.v2";
        /// <summary>
        /// Photon event code for awards; OnEvent ignores every other code.
        /// </summary>
        private const byte AwardCode = 185;
        /// <summary>
        /// Static patch methods reach plugin state through this reference; OnDestroy clears it only
        /// if it still points at this instance.
        /// </summary>
        private static Plugin self;
        /// <summary>
        /// Per-skill level cap: Available drops a skill at this level, and Load and PlayerProfile
        /// reject larger values.
        /// </summary>
        private const int MaxSkill = 1000;

        /// <summary>
        /// Parallel arrays indexed by skill 0 to 5: entry i in each array, and bit i in every mask,
        /// describes the same skill, so their order must stay aligned.
        /// </summary>
        private readonly string[] names = { "Long Arm", "Power Throw", "Air Step", "Rolling Force", "Quick Rest", "Wall Tumble" };
        private readonly string[] desc = { "Grab range +1", "Throw strength +1", "Extra jump +1", "Tumble launch +1", "Crouch rest +1", "Tumble climb +1" };
        private readonly string[] fields = { "playerUpgradeRange", "playerUpgradeThrow", "playerUpgradeExtraJump", "playerUpgradeLaunch", "playerUpgradeCrouchRest", "playerUpgradeTumbleClimb" };
        private readonly string[] upgrades = { "UpgradePlayerGrabRange", "UpgradePlayerThrowStrength", "UpgradePlayerExtraJump", "UpgradePlayerTumbleLaunch", "UpgradePlayerCrouchRest", "UpgradePlayerTumbleClimb" };
        private readonly string[] refresh = { "UpdateGrabRangeRightAway", "UpdateThrowStrengthRightAway", "UpdateExtraJumpRightAway", "UpdateTumbleLaunchRightAway", "UpdateCrouchRestRightAway", "UpdateTumbleClimbRightAway" };
        /// <summary>
        /// Reflection handles filled in Awake; a null entry removes that skill from Supported.
        /// </summary>
        private readonly FieldInfo[] dictFields = new FieldInfo[6];
        private readonly MethodInfo[] upMethods = new MethodInfo[6];
        private readonly MethodInfo[] liveMethods = new MethodInfo[6];
        /// <summary>
        /// Last total passed to each refresh method by RefreshLocal; -1 forces the next refresh
        /// call.
        /// </summary>
        private readonly int[] live = new int[6];
        /// <summary>
        /// Profiles loaded from the file, keyed by numeric player id, which can include players
        /// other than the local one.
        /// </summary>
        private readonly Dictionary<string, Profile> personal = new Dictionary<string, Profile>();
        /// <summary>
        /// Keyed "id:skill"; records how many increments the host has added into one specific
        /// dictionary instance.
        /// </summary>
        private readonly Dictionary<string, Overlay> applied = new Dictionary<string, Overlay>();
        private GameObject glow;
        private ValuableObject relic;
        private ValuableObject glowTarget;
        private ConfigEntry<int> chance;
        private ConfigEntry<bool> active;
        private Harmony harmony;
        private FieldInfo truckField;
        private int viewId;
        /// <summary>
        /// Master client actor number captured when the room changed; Update blocks if the master
        /// later differs.
        /// </summary>
        private int master;
        /// <summary>
        /// Scene handles already rolled or rewarded; int.MinValue means none, so each scene rolls
        /// and rewards at most once.
        /// </summary>
        private int rolledScene = int.MinValue;
        private int rewardedScene = int.MinValue;
        private bool ready;
        /// <summary>
        /// True between a Strip prefix and its AfterStrip finalizer; it clears CanHost so Apply
        /// cannot add increments mid-save, and makes nested strips do nothing.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Set on a file read failure, overlay mismatch, failed upgrade or master change; nothing
        /// sets it back to false.
        /// </summary>
        private bool blocked;
        private bool show;
        private bool hadRoom;
        /// <summary>
        /// Time level generation was first seen finished, -1 until then; ChooseRelic waits 3
        /// seconds after it.
        /// </summary>
        private float genAt = -1f;
        private float tick;
        private string file;
        private string room = "";
        private string localId = "";
        /// <summary>
        /// Last ProfileKey value sent, so an unchanged profile is not sent again; cleared on room
        /// change.
        /// </summary>
        private string published = "";
        private string notice = "";
        private float noticeUntil;
        /// <summary>
        /// Last ResultKey value shown; the GUID prefix makes repeated result text still count as
        /// new.
        /// </summary>
        private string lastResult = "";

        /// <summary>
        /// Receipts are award GUIDs, newest first and at most 256, used to reject a second delivery
        /// of the same award.
        /// </summary>
        private sealed class Profile
        {
            public int[] Levels = new int[6];
            public List<string> Receipts = new List<string>();
        }

        /// <summary>
        /// Dict is compared by reference, so a replaced dictionary gets a fresh Overlay; Count is
        /// how many increments the host added for Id.
        /// </summary>
        private sealed class Overlay
        {
            public IDictionary<string, int> Dict;
            public string Id;
            public int Count;
        }

        /// <summary>
        /// Carried from prefix to finalizer through Harmony's __state: Own marks the call that set
        /// saving, Reset marks load or reset, and Values pairs each overlay with its total before
        /// subtraction.
        /// </summary>
        private sealed class StripState
        {
            public bool Own;
            public bool Reset;
            public readonly List<Tuple<Overlay, int>> Values = new List<Tuple<Overlay, int>>();
        }

        /// <summary>
        /// Offline play counts as host.
        /// </summary>
        private bool Host => !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient;
        private bool Stage => RunManager.instance != null && SemiFunc.RunIsLevel();
        private bool CanHost => ready && active.Value && Host && !saving && !blocked;

        /// <summary>
        /// Bit i is set when all three reflection members for skill i resolved; if only the last
        /// refresh method is missing the value is 31.
        /// </summary>
        private int Supported
        {
            get
            {
                int m = 0;
                for (int i = 0; i < 6; i++)
                    if (dictFields[i] != null && upMethods[i] != null && liveMethods[i] != null) m |= 1 << i;
                return m;
            }
        }

        /// <summary>
        /// Profiles load before any patching; if an API check fails it returns before ready is set,
        /// so Update, OnGUI and award events do nothing.
        /// </summary>
        private void Awake()
        {
            self = this;
            Array.Fill(live, -1);
            active = Config.Bind("General", "Enabled", true, "Enable relics");
            chance = Config.Bind("Loot", "SpawnChancePercent", 20, "Chance per exploration stage (100 for testing)");
            file = Path.Combine(Paths.ConfigPath, "den.repo.relics.personal.tsv");
            Load();
            truckField = AccessTools.Field(typeof(RoomVolumeCheck), "inTruck");
            for (int i = 0; i < 6; i++)
            {
                dictFields[i] = AccessTools.Field(typeof(StatsManager), fields[i]);
                // The upgrade method may take (string, int) or (string); Apply picks arguments by
                // parameter count.
                upMethods[i] = AccessTools.Method(typeof(PunManager), upgrades[i], new[] { typeof(string), typeof(int) }) ?? AccessTools.Method(typeof(PunManager), upgrades[i], new[] { typeof(string) });
                liveMethods[i] = AccessTools.Method(typeof(PunManager), refresh[i], new[] { typeof(string), typeof(int) });
            }
            // ChangeLevel must match exactly once with both bool parameters under these names,
            // because BeforeChange receives them by name.
            MethodInfo[] change = typeof(RunManager).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(m => m.Name == "ChangeLevel" && m.GetParameters().Any(p => p.Name == "_completedLevel" && p.ParameterType == typeof(bool)) && m.GetParameters().Any(p => p.Name == "_levelFailed" && p.ParameterType == typeof(bool))).ToArray();
            MethodInfo save = AccessTools.Method(typeof(StatsManager), "SaveGame", new[] { typeof(string) });
            MethodInfo load = AccessTools.Method(typeof(StatsManager), "LoadGame");
            MethodInfo reset = AccessTools.Method(typeof(StatsManager), "ResetAllStats", Type.EmptyTypes);
            if (truckField == null || truckField.FieldType != typeof(bool) || change.Length != 1 || save == null || load == null || reset == null || Supported == 0)
            {
                Logger.LogError("REPO Relics: incompatible API; disabled safely.");
                return;
            }
            harmony = new Harmony("den.repo.relics");
            try
            {
                harmony.Patch(change[0], prefix: new HarmonyMethod(typeof(Plugin), "BeforeChange"));
                harmony.Patch(save, prefix: new HarmonyMethod(typeof(Plugin), "BeforeSave"), finalizer: new HarmonyMethod(typeof(Plugin), "AfterStrip"));
                MethodInfo saveFile = AccessTools.Method(typeof(StatsManager), "SaveFileSave");
                // SaveFileSave gets the same strip and restore pair when it is a separate method.
                if (saveFile != null && saveFile != save) harmony.Patch(saveFile, prefix: new HarmonyMethod(typeof(Plugin), "BeforeSave"), finalizer: new HarmonyMethod(typeof(Plugin), "AfterStrip"));
                // Load and reset strip with reset true, so after success the overlays are
                // discarded instead of restored.
                foreach (MethodInfo m in new[] { load, reset }) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), "BeforeReset"), finalizer: new HarmonyMethod(typeof(Plugin), "AfterStrip"));
                SceneManager.sceneLoaded += OnScene;
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                ready = true;
                Logger.LogInfo("REPO Relics initialized; supported mask=" + Supported);
            }
            catch (Exception e)
            {
                // Removes any patches already applied; ready stays false.
                harmony.UnpatchSelf();
                Logger.LogError(e);
            }
        }
        private void OnDestroy()
        {
            // Handlers were only registered when Awake reached ready.
            if (ready)
            {
                SceneManager.sceneLoaded -= OnScene;
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            }
            ClearGlow();
            harmony?.UnpatchSelf();
            if (self == this) self = null;
        }

        /// <summary>
        /// A new scene drops all per-scene relic state; live resets so refreshes run again, and the
        /// master unmarks the relic room-wide.
        /// </summary>
        private void OnScene(Scene scene, LoadSceneMode mode)
        {
            ClearGlow();
            relic = null;
            viewId = 0;
            genAt = -1;
            rolledScene = int.MinValue;
            rewardedScene = int.MinValue;
            Array.Fill(live, -1);
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !blocked)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RelicKey, 0 } });
        }

        /// <summary>
        /// Accepts only 1 to 64 decimal digits; anything else is treated as no player.
        /// </summary>
        private static bool ValidId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(char.IsDigit);
        }
        private string Id(PlayerAvatar a)
        {
            return a == null ? "" : SemiFunc.PlayerGetSteamID(a);
        }
        /// <summary>
        /// Keeps the last valid id, so the local id stays known while the avatar is missing.
        /// </summary>
        private string LocalId()
        {
            string id = Id(PlayerAvatar.instance);
            if (ValidId(id)) localId = id;
            return localId;
        }
        /// <summary>
        /// An invalid id gets a throwaway profile that is never stored; a valid unknown id gets an
        /// empty one that is stored.
        /// </summary>
        private Profile GetProfile(string id)
        {
            if (!ValidId(id)) return new Profile();
            Profile p;
            if (!personal.TryGetValue(id, out p)) personal[id] = p = new Profile();
            return p;
        }
        private int[] Owned(string id)
        {
            return GetProfile(id).Levels;
        }
        /// <summary>
        /// Two line formats: "id, mask", where bits 0 to 5 become level 0 or 1 (mask 5 gives
        /// 1,0,1,0,0,0), and "id, v2, six levels, receipts". Malformed lines are skipped.
        /// </summary>
        private void Load()
        {
            try
            {
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 2 || !ValidId(p[0])) continue;
                    Profile profile = new Profile();
                    int mask;
                    if (p.Length == 2 && int.TryParse(p[1], out mask) && mask >= 0 && mask < 64)
                        for (int j = 0; j < 6; j++) profile.Levels[j] = (mask >> j) & 1;
                    else if (p.Length == 9 && p[1] == "v2")
                    {
                        bool v = true;
                        for (int j = 0; j < 6; j++)
                            if (!int.TryParse(p[j + 2], out profile.Levels[j]) || profile.Levels[j] < 0 || profile.Levels[j] > MaxSkill) v = false;
                        if (!v) continue;
                        // Only 32-hex-digit GUIDs survive, deduplicated and capped at 256.
                        profile.Receipts = p[8].Split(',').Where(x => Guid.TryParseExact(x, "N", out _)).Distinct().Take(256).ToList();
                    }
                    else continue;
                    personal[p[0]] = profile;
                }
            }
            catch (Exception e)
            {
                // A read failure blocks, which stops Unlock, so no later Save rewrites the file
                // from an incomplete personal dictionary.
                blocked = true;
                Logger.LogError(e);
            }
        }
        /// <summary>
        /// Writes every profile, with the updated one, to a temp file and replaces the original
        /// while keeping a .bak copy; memory changes only after the write succeeds, so on failure
        /// Unlock returns false with nothing changed.
        /// </summary>
        private bool Save(string id, Profile profile)
        {
            try
            {
                string t = file + ".tmp";
                Dictionary<string, Profile> all = new Dictionary<string, Profile>(personal) { [id] = profile };
                File.WriteAllText(t, string.Concat(all.Select(e => e.Key + "\tv2\t" + string.Join("\t", e.Value.Levels) + "\t" + string.Join(",", e.Value.Receipts) + "\n")));
                if (File.Exists(file)) File.Replace(t, file, file + ".bak");
                else File.Move(t, file);
                personal[id] = profile;
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e);
                return false;
            }
        }
        private void Publish()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            string id = LocalId();
            if (!ValidId(id)) return;
            // Eight comma fields, for example "123,0,2,0,0,1,0,63": id, six levels and the
            // supported mask, the exact shape PlayerProfile parses.
            string v = id + "," + string.Join(",", Owned(id)) + "," + Supported;
            if (v == published) return;
            // Remembered only when Photon accepts the property change, so a refused send is
            // retried next tick.
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { ProfileKey, v } })) published = v;
        }
        private PhotonView View(Component c)
        {
            if (c == null) return null;
            // Looks on the object, then its parents, then its children.
            return c.GetComponent<PhotonView>() ?? c.GetComponentInParent<PhotonView>() ?? c.GetComponentInChildren<PhotonView>();
        }
        /// <summary>
        /// Local data comes from memory; a remote player's comes from their published property.
        /// actor is the owner actor number used as the award target, and stays 0 for the local
        /// player.
        /// </summary>
        private bool PlayerProfile(PlayerAvatar a, out int[] owned, out int supported, out int actor)
        {
            owned = new int[6];
            supported = 0;
            actor = 0;
            string id = Id(a);
            if (!ValidId(id)) return false;
            if (id == LocalId())
            {
                owned = Owned(id);
                supported = Supported;
                return true;
            }
            if (!PhotonNetwork.InRoom) return false;
            PhotonView view = View(a);
            if (view == null || view.Owner == null) return false;
            actor = view.OwnerActorNr;
            object v;
            if (!view.Owner.CustomProperties.TryGetValue(ProfileKey, out v) || !(v is string s)) return false;
            string[] p = s.Split(',');
            // The first field must equal the avatar's id, so a property naming another player is
            // rejected.
            if (p.Length != 8 || p[0] != id || !int.TryParse(p[7], out supported) || supported < 0 || supported >= 64) return false;
            for (int i = 0; i < 6; i++) if (!int.TryParse(p[i + 1], out owned[i]) || owned[i] < 0 || owned[i] > MaxSkill) return false;
            return true;
        }
        /// <summary>
        /// Skills both sides support that are not capped; remote mask 63, local 31 and skill 0 at
        /// 1000 give 30.
        /// </summary>
        private int Available(int[] levels, int supported)
        {
            int mask = supported & Supported;
            for (int i = 0; i < 6; i++) if (levels[i] >= MaxSkill) mask &= ~(1 << i);
            return mask;
        }
        private bool InTruck(ValuableObject v)
        {
            if (v == null) return false;
            // Reads the private inTruck flag by reflection from the first RoomVolumeCheck found
            // on, under or above the valuable.
            RoomVolumeCheck check = v.GetComponent<RoomVolumeCheck>() ?? v.GetComponentInChildren<RoomVolumeCheck>(true) ?? v.GetComponentInParent<RoomVolumeCheck>();
            return check != null && truckField.GetValue(check) is bool b && b;
        }
        /// <summary>
        /// Rolls once per scene handle; rolledScene is set before the roll, so a failed roll is not
        /// retried in that scene.
        /// </summary>
        private void ChooseRelic()
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (rolledScene == scene) return;
            rolledScene = scene;
            // With chance 20, Range(0,100) returns 0 to 99 and values below 20 succeed, so one
            // roll in five.
            if (UnityEngine.Random.Range(0, 100) >= Mathf.Clamp(chance.Value, 0, 100)) return;
            // Candidates are active valuables with a RoomVolumeCheck, not already in the truck,
            // and in a room with a positive view id that clients can resolve.
            ValuableObject[] c = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                .Where(v => v != null && v.gameObject.activeInHierarchy &&
                    (v.GetComponent<RoomVolumeCheck>() != null || v.GetComponentInChildren<RoomVolumeCheck>(true) != null || v.GetComponentInParent<RoomVolumeCheck>() != null) &&
                    !InTruck(v) &&
                    (!PhotonNetwork.InRoom || (View(v) != null && View(v).ViewID > 0))).ToArray();
            if (c.Length == 0)
            {
                Logger.LogWarning("No suitable relic candidates");
                return;
            }
            relic = c[UnityEngine.Random.Range(0, c.Length)];
            viewId = PhotonNetwork.InRoom ? View(relic).ViewID : 0;
            // Clients find the relic by this view id in MarkedRelic.
            if (PhotonNetwork.InRoom) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RelicKey, viewId } });
            Notice("A relic is hidden in this stage!", 12f);
            Logger.LogInfo("Relic selected: " + relic.name + " view=" + viewId);
        }
        /// <summary>
        /// Harmony prefix: rewards only on a completed, non-failed level; exceptions are caught so
        /// ChangeLevel still runs.
        /// </summary>
        private static void BeforeChange(bool _completedLevel, bool _levelFailed)
        {
            try { if (self != null && _completedLevel && !_levelFailed) self.ResolveRelic(); }
            catch (Exception e) { self?.Logger.LogError(e); }
        }
        private void ResolveRelic()
        {
            // Rewards only when the chosen relic is in the truck, and once per scene.
            if (!CanHost || !Stage || relic == null || !InTruck(relic)) return;
            int scene = SceneManager.GetActiveScene().handle;
            if (rewardedScene == scene) return;
            rewardedScene = scene;
            List<Tuple<PlayerAvatar, int, int>> pool = new List<Tuple<PlayerAvatar, int, int>>();
            HashSet<string> ids = new HashSet<string>();
            // Players are deduplicated by id and kept only when at least one skill is available.
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                string id = Id(p);
                if (ValidId(id) && ids.Add(id) && PlayerProfile(p, out int[] o, out int s, out int a))
                {
                    int av = Available(o, s);
                    if (av != 0) pool.Add(Tuple.Create(p, av, a));
                }
            }
            PlayerAvatar local = PlayerAvatar.instance;
            // The local avatar is added afterwards if PlayerGetAll missed it; ids.Add fails when
            // it was already counted.
            if (local != null && ids.Add(LocalId()) && PlayerProfile(local, out int[] lo, out int ls, out int la))
            {
                int av = Available(lo, ls);
                if (av != 0) pool.Add(Tuple.Create(local, av, la));
            }
            if (pool.Count == 0)
            {
                Result("Relic recovered - no eligible player");
                return;
            }
            // The winner is uniform among players, then the skill is uniform among their available
            // bits; mask 0b010100 gives options 2 and 4.
            Tuple<PlayerAvatar, int, int> winner = pool[UnityEngine.Random.Range(0, pool.Count)];
            int[] options = Enumerable.Range(0, 6).Where(i => (winner.Item2 & (1 << i)) != 0).ToArray();
            int skill = options[UnityEngine.Random.Range(0, options.Length)];
            string winnerId = Id(winner.Item1);
            // A fresh receipt per award lets the recipient refuse a duplicate delivery.
            string receipt = Guid.NewGuid().ToString("N");
            if (winnerId == LocalId())
            {
                // A failed local unlock ends the award without announcing a result.
                if (!Unlock(skill, receipt)) return;
            }
            else
            {
                // A remote award goes as one reliable event to the winner's actor; the result is
                // announced once sent, not once the recipient stores it.
                if (!PhotonNetwork.InRoom || winner.Item3 <= 0) return;
                if (!PhotonNetwork.RaiseEvent(AwardCode, new object[] { AwardTag, winnerId, skill, receipt }, new RaiseEventOptions { TargetActors = new[] { winner.Item3 } }, SendOptions.SendReliable))
                {
                    Logger.LogWarning("Relic award could not be sent");
                    return;
                }
            }
            Result("RELIC RECOVERED: " + SemiFunc.PlayerGetName(winner.Item1) + " gained " + names[skill] + " +1");
        }
        private bool Unlock(int skill, string receipt)
        {
            string id = LocalId();
            // Rejects a bad id, out-of-range or unsupported skill, or a receipt that is not a
            // 32-hex GUID.
            if (!ValidId(id) || skill < 0 || skill >= 6 || (Supported & (1 << skill)) == 0 || !Guid.TryParseExact(receipt, "N", out _)) return false;
            Profile a = GetProfile(id);
            if (a.Receipts.Contains(receipt) || a.Levels[skill] >= MaxSkill) return false;
            // Works on a copy so the stored profile changes only through a successful Save.
            Profile n = new Profile { Levels = (int[])a.Levels.Clone(), Receipts = new List<string>(a.Receipts) };
            n.Levels[skill]++;
            n.Receipts.Insert(0, receipt);
            if (n.Receipts.Count > 256) n.Receipts.RemoveAt(n.Receipts.Count - 1);
            if (!Save(id, n)) return false;
            // Republishing lets the host see the new level and apply it on its next tick.
            Publish();
            Notice("PERMANENT SKILL: " + names[skill] + " Lv." + n.Levels[skill], 15f);
            Logger.LogInfo("Relic upgraded: " + names[skill] + " Lv." + n.Levels[skill]);
            return true;
        }
        private void OnEvent(EventData e)
        {
            // Awards count only from the current master client, while enabled and not blocked.
            if (e.Code != AwardCode || !ready || blocked || !active.Value || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            object[] d = e.CustomData as object[];
            // The payload must carry the tag and the local player's id, so an event meant for
            // someone else is ignored.
            if (d == null || d.Length != 4 || !Equals(d[0], AwardTag) || !(d[1] is string id) || id != LocalId() || !(d[2] is int s) || !(d[3] is string r)) return;
            try { Unlock(s, r); }
            catch (Exception ex) { Logger.LogError(ex); }
        }

        private void Result(string text)
        {
            Notice(text, 15f);
            Logger.LogInfo(text);
            if (PhotonNetwork.InRoom)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ResultKey, Guid.NewGuid().ToString("N") + "|" + text }, { RelicKey, 0 } });
        }
        private void Notice(string text, float seconds)
        {
            notice = text;
            noticeUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Prefers the nested dictionary stored under the field name in dictionaryOfDictionaries,
        /// falling back to the field itself.
        /// </summary>
        private IDictionary<string, int> Dict(int i)
        {
            if (StatsManager.instance == null || dictFields[i] == null) return null;
            FieldInfo outer = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
            if (outer?.GetValue(StatsManager.instance) is System.Collections.IDictionary outerDictionary
                && outerDictionary.Contains(fields[i])
                && outerDictionary[fields[i]] is IDictionary<string, int> nested)
                return nested;
            return dictFields[i].GetValue(StatsManager.instance) as IDictionary<string, int>;
        }
        /// <summary>
        /// Adds increments until the overlay count reaches the owned level, at most 20 per skill
        /// per call; level 45 takes three ticks: 20, 20, 5.
        /// </summary>
        private void Apply(string id, int[] levels)
        {
            if (!CanHost || PunManager.instance == null || !ValidId(id)) return;
            for (int i = 0; i < 6; i++) if (levels[i] > 0 && (Supported & (1 << i)) != 0)
            {
                IDictionary<string, int> d = Dict(i);
                if (d == null) continue;
                if (!d.TryGetValue(id, out int c))
                {
                    // A missing entry is only created as 0 once level generation is done.
                    if (!SemiFunc.LevelGenDone()) continue;
                    d[id] = c = 0;
                }
                string key = id + ":" + i;
                // A replaced dictionary gets an Overlay with Count 0, so the full levels are added
                // into it again.
                if (!applied.TryGetValue(key, out Overlay o) || !ReferenceEquals(o.Dict, d)) applied[key] = o = new Overlay { Dict = d, Id = id };
                // A current value below what the host added means its increments were removed
                // elsewhere, so the feature stops.
                if (c < o.Count)
                {
                    blocked = true;
                    Logger.LogWarning("Relic overlay mismatch; suspended");
                    return;
                }
                int need = Math.Min(20, levels[i] - o.Count);
                for (int t = 0; t < need; t++)
                {
                    int before = d[id];
                    MethodInfo m = upMethods[i];
                    // Counted before the call; on an exception the count is rolled back only if
                    // the value did not change.
                    o.Count++;
                    try { m.Invoke(PunManager.instance, m.GetParameters().Length == 2 ? new object[] { id, 1 } : new object[] { id }); }
                    catch (Exception e)
                    {
                        if (d[id] == before) o.Count--;
                        blocked = true;
                        Logger.LogError(e);
                        return;
                    }
                    // Each call must raise the value by exactly one; otherwise the count is
                    // reverted and the feature blocks.
                    if (d[id] != before + 1)
                    {
                        o.Count--;
                        blocked = true;
                        Logger.LogWarning("Unexpected relic upgrade delta");
                        return;
                    }
                    Logger.LogInfo("Applied relic " + names[i] + " permanent=" + o.Count + " total=" + d[id]);
                }
            }
        }
        /// <summary>
        /// Calls the refresh method once the total includes every owned level and differs from the
        /// last refreshed total, so the change takes effect right away.
        /// </summary>
        private void RefreshLocal()
        {
            string id = LocalId();
            if (!ValidId(id) || PunManager.instance == null || PlayerAvatar.instance == null) return;
            int[] levels = Owned(id);
            for (int i = 0; i < 6; i++) if (levels[i] > 0 && (Supported & (1 << i)) != 0)
            {
                IDictionary<string, int> d = Dict(i);
                if (d != null && d.TryGetValue(id, out int c) && c >= levels[i] && live[i] != c)
                {
                    liveMethods[i].Invoke(PunManager.instance, new object[] { id, c });
                    live[i] = c;
                }
            }
        }
        /// <summary>
        /// Harmony prefixes; the state they return reaches AfterStrip.
        /// </summary>
        private static void BeforeSave(ref StripState __state) { __state = self?.Strip(false); }
        private static void BeforeReset(ref StripState __state) { __state = self?.Strip(true); }
        /// <summary>
        /// Subtracts each overlay's count so the game's code sees only its own values: total 7 with
        /// Count 3 becomes 4, and Values records 7. A nested call while saving is set returns Own
        /// false, so only the outermost finalizer restores.
        /// </summary>
        private StripState Strip(bool reset)
        {
            StripState s = new StripState { Reset = reset };
            if (!ready || !Host || saving) return s;
            saving = true;
            s.Own = true;
            foreach (Overlay o in applied.Values)
                if (o.Count > 0 && o.Dict.TryGetValue(o.Id, out int c) && c >= o.Count)
                {
                    o.Dict[o.Id] = c - o.Count;
                    s.Values.Add(Tuple.Create(o, c));
                }
            return s;
        }
        /// <summary>
        /// Finalizer, run even when the method throws; returning the exception unchanged lets it
        /// propagate.
        /// </summary>
        private static Exception AfterStrip(Exception __exception, StripState __state)
        {
            if (self == null || __state == null || !__state.Own) return __exception;
            try
            {
                // After a successful load or reset the old overlays no longer match, so they are
                // dropped and refreshes reset.
                if (__state.Reset && __exception == null)
                {
                    self.applied.Clear();
                    Array.Fill(self.live, -1);
                }
                else foreach (Tuple<Overlay, int> v in __state.Values)
                        if (v.Item1.Dict.TryGetValue(v.Item1.Id, out int c) && c == v.Item2 - v.Item1.Count) v.Item1.Dict[v.Item1.Id] = v.Item2;
                        else self.blocked = true;
            }
            finally { self.saving = false; }
            return __exception;
        }

        private void Update()
        {
            if (!ready) return;
            if (Input.GetKeyDown(KeyCode.F5)) show = !show;
            string current = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : "";
            // Entering, leaving or switching rooms resets publishing, results and the recorded
            // master, and the master clears both room keys.
            if (current != room || hadRoom != PhotonNetwork.InRoom)
            {
                room = current;
                hadRoom = PhotonNetwork.InRoom;
                published = "";
                lastResult = "";
                master = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !blocked)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RelicKey, 0 }, { ResultKey, "" } });
            }
            // A different master client than the one recorded blocks the feature.
            if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber != master) blocked = true;
            // The rest runs at most once per second of unscaled time.
            if (Time.unscaledTime < tick) return;
            tick = Time.unscaledTime + 1f;
            if (blocked || !active.Value) { ClearGlow(); return; }
            try
            {
                Publish();
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ResultKey, out object ro) && ro is string rs && rs != lastResult)
                {
                    lastResult = rs;
                    int pipe = rs.IndexOf('|');
                    if (pipe >= 0) Notice(rs.Substring(pipe + 1), 15f);
                }
                // Outside a level, shop or lobby the glow is cleared and nothing is applied.
                if (!Stage && (RunManager.instance == null || (!SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())))
                {
                    ClearGlow();
                    return;
                }
                if (CanHost)
                {
                    if (Stage && SemiFunc.LevelGenDone())
                    {
                        if (genAt < 0) genAt = Time.unscaledTime;
                        if (Time.unscaledTime - genAt >= 3f) ChooseRelic();
                    }
                    string id = LocalId();
                    // The local player is applied from their own profile, other players from their
                    // published properties.
                    if (ValidId(id) && PlayerAvatar.instance != null) Apply(id, Owned(id));
                    foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                    {
                        string other = Id(p);
                        if (ValidId(other) && other != id && PlayerProfile(p, out int[] o, out _, out _)) Apply(other, o);
                    }
                }
                RefreshLocal();
                UpdateGlow();
            }
            catch (Exception e) { Logger.LogWarning(e); }
        }

        private void OnGUI()
        {
            if (!ready || !active.Value || RunManager.instance == null) return;
            // The notice stays until noticeUntil; the hint shows in levels, shop and lobby.
            if (Time.unscaledTime < noticeUntil) GUI.Box(new Rect((Screen.width - 500) / 2, 45, 500, 40), notice);
            if (Stage || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby() || SemiFunc.RunIsLobbyMenu())
                GUI.Box(new Rect(18, 208, 300, 30), "F5: Relic Skill List");
            if (show)
            {
                GUI.Box(new Rect(18, 240, 300, 210), "REPO RELICS / F5");
                int[] p = Owned(LocalId());
                for (int i = 0; i < 6; i++) GUI.Label(new Rect(28, 266 + i * 29, 280, 26), "Lv." + p[i] + " " + names[i]);
            }
            // The outline is drawn only in a level, for a relic not in the truck and within 12
            // metres.
            if (!Stage || blocked) return;
            ValuableObject target = MarkedRelic();
            Camera cam = Camera.main;
            if (target == null || cam == null || InTruck(target)) return;
            if (!TryBounds(target, out Bounds b)) return;
            float dist = Vector3.Distance(cam.transform.position, b.center);
            if (dist > 12) return;
            Vector3 mn = b.min, mx = b.max;
            float x0 = float.PositiveInfinity, x1 = float.NegativeInfinity, y0 = float.PositiveInfinity, y1 = float.NegativeInfinity;
            // The bits of i select min or max per axis, so i = 5 gives (max.x, min.y, max.z); any
            // corner behind the camera cancels drawing, and y is flipped for GUI space.
            for (int i = 0; i < 8; i++)
            {
                Vector3 world = new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z);
                Vector3 v = cam.WorldToViewportPoint(world);
                Rect vp = DisplayViewport(cam);
                Vector3 s = new Vector3(vp.x + v.x * vp.width, vp.y + v.y * vp.height, v.z);
                if (s.z <= 0) return;
                x0 = Mathf.Min(x0, s.x);
                x1 = Mathf.Max(x1, s.x);
                y0 = Mathf.Min(y0, Screen.height - s.y);
                y1 = Mathf.Max(y1, Screen.height - s.y);
            }
            // Skips a box fully off screen, then pads by 5 pixels, clamps to the screen and keeps
            // at least 8 pixels each way.
            if (x1 < 0 || x0 > Screen.width || y1 < 0 || y0 > Screen.height) return;
            float x = Mathf.Clamp(x0 - 5, 0, Screen.width), y = Mathf.Clamp(y0 - 5, 0, Screen.height);
            float w = Mathf.Max(8, Mathf.Clamp(x1 + 5, 0, Screen.width) - x);
            float h = Mathf.Max(8, Mathf.Clamp(y1 + 5, 0, Screen.height) - y);
            Color oldColor = GUI.color;
            GUI.color = new Color(1, 0.78f, 0.12f, 1);
            Texture2D t = Texture2D.whiteTexture;
            // Four 3-pixel bars form the outline.
            GUI.DrawTexture(new Rect(x, y, w, 3), t);
            GUI.DrawTexture(new Rect(x, y + h - 3, w, 3), t);
            GUI.DrawTexture(new Rect(x, y, 3, h), t);
            GUI.DrawTexture(new Rect(x + w - 3, y, 3, h), t);
            // The distance label is centred above the box and kept on screen.
            GUI.Box(new Rect(Mathf.Clamp(x + w / 2 - 82, 0, Mathf.Max(0, Screen.width - 164)), Mathf.Max(0, y - 34), 164, 30), "RELIC  " + dist.ToString("0.0") + "m");
            GUI.color = oldColor;
        }
        /// <summary>
        /// With a render texture, assumes it is letterboxed on screen at its own aspect: a 4:3
        /// texture on 1920x1080 gives width 1440 and x offset 240.
        /// </summary>
        private static Rect DisplayViewport(Camera cam)
        {
            RenderTexture target = cam.targetTexture;
            if (target == null || target.width <= 0 || target.height <= 0)
                return cam.pixelRect;

            float width = Screen.width;
            float height = Screen.height;
            float aspect = (float)target.width / target.height;
            if (width / height > aspect)
                width = height * aspect;
            else
                height = width / aspect;

            return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        /// <summary>
        /// Offline the host's own field is used; in a room every client, host included, resolves
        /// the view id from the room property.
        /// </summary>
        private ValuableObject MarkedRelic()
        {
            if (!Stage || blocked) return null;
            if (!PhotonNetwork.InRoom) return relic;
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RelicKey, out object value) || !(value is int id) || id <= 0) return null;
            PhotonView view = PhotonView.Find(id);
            return view == null ? null : view.GetComponent<ValuableObject>() ?? view.GetComponentInChildren<ValuableObject>() ?? view.GetComponentInParent<ValuableObject>();
        }

        /// <summary>
        /// Starts from a 0.5-unit box at the position and takes the union of every enabled mesh or
        /// skinned mesh renderer's bounds.
        /// </summary>
        private bool TryBounds(ValuableObject target, out Bounds b)
        {
            b = new Bounds(target.transform.position, Vector3.one * 0.5f);
            bool found = false;
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    if (!found) { b = r.bounds; found = true; }
                    else b.Encapsulate(r.bounds);
                }
            return true;
        }

        private void ClearGlow() { if (glow != null) UnityEngine.Object.Destroy(glow); glow = null; glowTarget = null; }
        /// <summary>
        /// Each client adds its own point light as a child of the relic, so it moves with it;
        /// rebuilt only when the target changes.
        /// </summary>
        private void UpdateGlow()
        {
            ValuableObject target = MarkedRelic();
            if (target == null || InTruck(target)) { ClearGlow(); return; }
            if (glowTarget == target && glow != null) return;
            ClearGlow();
            glowTarget = target;
            glow = new GameObject("RepoRelics_LocalGoldGlow");
            glow.transform.SetParent(target.transform, false);
            if (TryBounds(target, out Bounds b)) glow.transform.position = b.center;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1, 0.72f, 0.12f);
            light.range = 3.5f;
            light.intensity = 2f;
        }
    }
}
