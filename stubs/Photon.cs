// Stand-in for Photon PUN: one client in this process, its room held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        internal bool Merge(Hashtable props)
        {
            foreach (KeyValuePair<object, object> p in props) this[p.Key] = p.Value;
            return true;
        }
    }
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }
    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public List<EventData> Received { get; } = new List<EventData>();
        /// <summary>
        /// Merges locally at once and keeps null values; in PUN the change goes through the server,
        /// and a null value removes the key.
        /// </summary>
        public bool SetCustomProperties(Hashtable props) => CustomProperties.Merge(props);
    }
    public class Room
    {
        public string Name;
        public int MasterClientId;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public bool SetCustomProperties(Hashtable props) => CustomProperties.Merge(props);
    }
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => InRoom && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player p) ? p : null;
        public static bool IsMasterClient => MasterClient != null && MasterClient == LocalPlayer;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            // Sends only to TargetActors, which must be set; PUN sends to the other players when
            // none are given.
            foreach (int actor in raiseEventOptions.TargetActors) Deliver(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent }, actor);
            return true;
        }
        public static void Deliver(EventData e, int actor)
        {
            if (actor == LocalPlayer.ActorNumber) NetworkingClient.Receive(e);
            else if (CurrentRoom.Players.TryGetValue(actor, out Player p)) p.Received.Add(e);
        }
    }
    public class PhotonView : MonoBehaviour
    {
        private static int last;
        public int ViewID;
        public int OwnerActorNr;
        public Player Owner => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out Player p) ? p : null;
        private void Awake() { ViewID = ++last; }
        public static PhotonView Find(int viewID) => FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);
    }
}
