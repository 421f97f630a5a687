// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): the local
// client's plain view of one room. Sent RPCs and raised events are kept for the host side to read;
// the host side joins a room, lets players enter and hands in events as the server would.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object> { }

	public class EventData
	{
		public byte Code;
		public object CustomData;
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
		public Player(int actorNumber, string nickName, bool isLocal = false)
		{
			ActorNumber = actorNumber;
			NickName = nickName;
			IsLocal = isLocal;
		}

		public int ActorNumber { get; }
		public string NickName { get; }
		public bool IsLocal { get; }
		public Hashtable CustomProperties { get; } = new Hashtable();

		/// <summary>Merges the properties and hands the change to the callback targets.</summary>
		public bool SetCustomProperties(Hashtable propertiesToSet)
		{
			foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
			foreach (var target in Photon.Pun.PhotonNetwork.Targets<Photon.Pun.MonoBehaviourPunCallbacks>())
				target.OnPlayerPropertiesUpdate(this, propertiesToSet);
			return true;
		}
	}

	public class Room
	{
		public Hashtable CustomProperties { get; } = new Hashtable();
	}

	public enum ReceiverGroup { MasterClient }

	public class RaiseEventOptions
	{
		public ReceiverGroup Receivers;
	}

	public interface IOnEventCallback
	{
		void OnEvent(EventData photonEvent);
	}
}

namespace Photon.Pun
{
	public enum RpcTarget { All }

	public class PhotonView : MonoBehaviour
	{
		public bool IsRoomView;
		public readonly List<(string method, RpcTarget target, object[] parameters)> sentRpcs = new List<(string, RpcTarget, object[])>();

		public void RPC(string methodName, RpcTarget target, params object[] parameters) => sentRpcs.Add((methodName, target, parameters));
	}

	public class MonoBehaviourPunCallbacks : MonoBehaviour
	{
		public virtual void OnEnable() { }

		public virtual void OnDisable() { }

		public virtual void OnJoinedRoom() { }

		public virtual void OnPlayerEnteredRoom(Player newPlayer) { }

		public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
	}

	public static class PhotonNetwork
	{
		private static readonly List<object> targets = new List<object>();
		private static readonly List<Player> players = new List<Player>();

		public static readonly List<(byte code, object data, RaiseEventOptions options, SendOptions sendOptions)> RaisedEvents =
			new List<(byte, object, RaiseEventOptions, SendOptions)>();

		/// <summary>The game's network prefabs by name, as its resources hold them.</summary>
		public static readonly Dictionary<string, Action<GameObject>> Prefabs = new Dictionary<string, Action<GameObject>>
		{
			["GhostBall"] = go => go.AddComponent<GhostBall>(),
			["0_Items/Dynamite"] = go =>
			{
				go.AddComponent<PhotonView>();
				Rigidbody body = go.AddComponent<Rigidbody>();
				body.isKinematic = true;
				body.useGravity = false;
				go.AddComponent<Dynamite>();
			},
		};

		public static bool EnableCloseConnection;
		public static bool IsMasterClient { get; private set; }
		public static Room CurrentRoom { get; private set; }
		public static bool InRoom => CurrentRoom != null;
		public static Player LocalPlayer { get; private set; }
		public static Player[] PlayerList => players.ToArray();

		public static void AddCallbackTarget(object target) => targets.Add(target);

		public static void RemoveCallbackTarget(object target) => targets.Remove(target);

		internal static T[] Targets<T>() => targets.OfType<T>().ToArray();

		public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
		{
			RaisedEvents.Add((eventCode, eventContent, raiseEventOptions, sendOptions));
			return InRoom;
		}

		/// <summary>Takes the player out of the room: only the master may, and only while EnableCloseConnection is set.</summary>
		public static bool CloseConnection(Player kickPlayer) => IsMasterClient && EnableCloseConnection && players.Remove(kickPlayer);

		public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
		{
			if (!Prefabs.TryGetValue(prefabName, out Action<GameObject> build))
			{
				Console.WriteLine($"PhotonNetwork: no prefab named {prefabName}.");
				return null;
			}
			var go = new GameObject(prefabName);
			go.transform.position = position;
			go.transform.rotation = rotation;
			build(go);
			return go;
		}

		public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
		{
			GameObject go = Instantiate(prefabName, position, rotation);
			PhotonView view = go?.GetComponent<PhotonView>();
			if (view != null) view.IsRoomView = true;
			return go;
		}

		/// <summary>Host side: the local client (actor 1) joins a room that holds the other players.</summary>
		public static void JoinRoom(bool asMaster, params Player[] others)
		{
			CurrentRoom = new Room();
			IsMasterClient = asMaster;
			LocalPlayer = new Player(1, "Local", true);
			players.Clear();
			players.Add(LocalPlayer);
			players.AddRange(others);
			foreach (var target in Targets<MonoBehaviourPunCallbacks>()) target.OnJoinedRoom();
		}

		/// <summary>Host side: back to play outside a room.</summary>
		public static void LeaveRoom()
		{
			CurrentRoom = null;
			IsMasterClient = false;
			LocalPlayer = null;
			players.Clear();
		}

		/// <summary>Host side: another player enters the room.</summary>
		public static void PlayerEntered(Player player)
		{
			players.Add(player);
			foreach (var target in Targets<MonoBehaviourPunCallbacks>()) target.OnPlayerEnteredRoom(player);
		}

		/// <summary>Host side: another player leaves the room.</summary>
		public static void PlayerLeft(Player player) => players.Remove(player);

		/// <summary>Host side: an event arrives from the server.</summary>
		public static void ReceiveEvent(EventData photonEvent)
		{
			foreach (var target in Targets<IOnEventCallback>()) target.OnEvent(photonEvent);
		}
	}
}
