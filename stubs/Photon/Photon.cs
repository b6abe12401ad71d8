// Stand-in for Photon PUN 2 and Photon Realtime (PhotonUnityNetworking.dll, PhotonRealtime.dll,
// Photon3Unity3D.dll). There is no server: PhotonServer plays the room. An event or RPC meant for
// the local actor reaches the local callbacks at once; any other goes to PhotonServer.Outbox, which
// the host reads. The host joins or leaves a room, switches the master and hands in events from any
// actor, and each raises the callbacks a real room would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    }

    /// <summary>Prefabs by key, else from Resources.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            // PUN's DefaultPool stores a prefab it loads from Resources in ResourceCache; this one
            // loads it again each time.
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || !prefab)
                prefab = Resources.Load(prefabId) as GameObject;
            // PUN's pool returns an inactive instance, which PUN activates after setting up its
            // PhotonView; here the copy is as active as the prefab.
            return prefab ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;

        /// <summary>Calls the named method on this GameObject's components locally where the target includes this peer; others go to the outbox.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            bool others = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && !(target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (others) PhotonServer.Outbox.Add(new PhotonServer.Sent { Rpc = methodName, ViewId = ViewID, Content = parameters, Target = target.ToString() });
            if (!local) return;
            foreach (var c in GetComponents<Component>())
            {
                // PUN runs only methods marked [PunRPC], and runs them on every component of the
                // GameObject that has one. This stub runs any method of that name with the same
                // parameter count, and only on the first component that has it.
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.GetParameters().Length == parameters.Length) { m.Invoke(c, parameters); return; }
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public static class PhotonNetwork
    {
        internal static readonly List<object> Targets = new List<object>();

        public static bool OfflineMode { get; set; }
        public static bool InRoom => PhotonServer.Open;
        public static Player LocalPlayer { get; internal set; } = new Player(1, "Player");
        public static Player MasterClient { get; internal set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        public static void AddCallbackTarget(object target) { if (!Targets.Contains(target)) Targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var opts = raiseEventOptions ?? new RaiseEventOptions();
            IEnumerable<int> actors = opts.TargetActors
                ?? (opts.Receivers == ReceiverGroup.MasterClient ? new[] { MasterClient.ActorNumber }
                    : PhotonServer.Players.Select(p => p.ActorNumber).Where(a => opts.Receivers == ReceiverGroup.All || a != LocalPlayer.ActorNumber));
            foreach (int actor in actors.ToArray())
            {
                if (actor == LocalPlayer.ActorNumber) PhotonServer.Deliver(actor, eventCode, eventContent);
                else PhotonServer.Outbox.Add(new PhotonServer.Sent { Code = eventCode, Content = eventContent, Actor = actor });
            }
            return true;
        }

        /// <summary>Only the master may create room objects; the prefab comes from PrefabPool.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) return null;
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go != null) PhotonServer.Outbox.Add(new PhotonServer.Sent { Rpc = "Instantiate", Content = new object[] { prefabName }, Target = "Others" });
            return go;
        }
    }

    /// <summary>The room's side, driven by the host: who is in it, who is master, what was sent.</summary>
    public static class PhotonServer
    {
        public sealed class Sent
        {
            public byte Code;
            public int Actor;
            public string Rpc;
            public int ViewId;
            public string Target;
            public object Content;

            public override string ToString()
            {
                string values = Content is object[] a ? string.Join(", ", a.Select(v => v == null ? "null" : v is string s ? "\"" + s + "\"" : v is bool b ? (b ? "true" : "false") : v + ":" + v.GetType().Name)) : Content?.ToString();
                return Rpc != null ? $"RPC {Rpc} view {ViewId} to {Target} [{values}]" : $"event {Code} to actor {Actor} [{values}]";
            }
        }

        internal static bool Open;
        public static readonly List<Player> Players = new List<Player>();
        public static readonly List<Sent> Outbox = new List<Sent>();

        static IEnumerable<T> Callbacks<T>() => PhotonNetwork.Targets.OfType<T>().ToArray();

        public static void Join(int localActor, string nickName, int masterActor)
        {
            Players.Clear();
            Open = true;
            PhotonNetwork.LocalPlayer = new Player(localActor, nickName);
            Players.Add(PhotonNetwork.LocalPlayer);
            PhotonNetwork.MasterClient = masterActor == localActor ? PhotonNetwork.LocalPlayer : AddPlayer(masterActor, "Host");
            foreach (var cb in Callbacks<MonoBehaviourPunCallbacks>()) cb.OnJoinedRoom();
        }

        public static void Leave()
        {
            Players.Clear();
            Open = false;
            PhotonNetwork.MasterClient = null;
            foreach (var cb in Callbacks<MonoBehaviourPunCallbacks>()) cb.OnLeftRoom();
        }

        public static Player AddPlayer(int actor, string nickName)
        {
            var player = Players.FirstOrDefault(p => p.ActorNumber == actor);
            if (player == null) Players.Add(player = new Player(actor, nickName));
            return player;
        }

        public static void SwitchMaster(int actor)
        {
            PhotonNetwork.MasterClient = Players.FirstOrDefault(p => p.ActorNumber == actor) ?? AddPlayer(actor, "Player" + actor);
            foreach (var cb in Callbacks<MonoBehaviourPunCallbacks>()) cb.OnMasterClientSwitched(PhotonNetwork.MasterClient);
        }

        /// <summary>An event from an actor reaches every IOnEventCallback of this peer.</summary>
        public static void Deliver(int sender, byte code, object content)
        {
            var data = new EventData { Code = code, CustomData = content, Sender = sender };
            foreach (var cb in Callbacks<IOnEventCallback>()) cb.OnEvent(data);
        }
    }
}
