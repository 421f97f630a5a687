/*
 * Checks how dynamite and the ghost are spawned over the network. A client sends event 188 with a
 * position to the master. The master, when it receives 188 or 189, creates the object itself. The
 * event data must be exactly three finite floats, and only the master acts on it.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace MadeInAPeak.Tests;

public class SpawnTests : GameTest
{
	[Fact]
	public void AClientsMesaFallAsksTheMasterWhoThrowsALitDynamite()
	{
		LayMap(Segment.Alpine, BiomeType.Mesa);
		PhotonNetwork.JoinRoom(false);
		Fall();

		// As a non-master client, the fall spawns nothing locally. Instead it raises exactly one
		// reliable event to the master, carrying the point as three floats.
		Assert.Null(Object.FindFirstObjectByType<Dynamite>());
		var sent = Assert.Single(PhotonNetwork.RaisedEvents);
		Assert.Equal((byte)188, sent.code);
		Assert.Equal(new object[] { 0f, 17.2f, 0f }, (object[])sent.data);
		Assert.Equal(ReceiverGroup.MasterClient, sent.options.Receivers);
		Assert.True(sent.sendOptions.Reliability);

		PhotonNetwork.JoinRoom(true);
		// The same event is then received as master. The master should build the dynamite from the
		// "0_Items/Dynamite" path at the sent point and light it. It should be a room view that
		// tells all to turn kinematic off, with gravity on and a downward speed of 2.
		PhotonNetwork.ReceiveEvent(new EventData { Code = sent.code, CustomData = sent.data });

		Dynamite dynamite = Object.FindFirstObjectByType<Dynamite>();
		Assert.Equal("0_Items/Dynamite", dynamite.name);
		Assert.Equal(new Vector3(0f, 17.2f, 0f), dynamite.transform.position);
		Assert.True(dynamite.lit);
		PhotonView view = dynamite.gameObject.GetComponent<PhotonView>();
		Assert.True(view.IsRoomView);
		Assert.Equal(("SetKinematicRPC", RpcTarget.All, (object)false), (view.sentRpcs[0].method, view.sentRpcs[0].target, view.sentRpcs[0].parameters[0]));
		Rigidbody body = dynamite.gameObject.GetComponent<Rigidbody>();
		Assert.False(body.isKinematic);
		Assert.True(body.useGravity);
		Assert.Equal(-2f, body.linearVelocity.y);
	}

	[Fact]
	public void TheMastersGhostTakesItsHeightsFromTheSpawnerOrTheSpawnPoint()
	{
		PhotonNetwork.JoinRoom(true);
		PhotonNetwork.ReceiveEvent(new EventData { Code = 189, CustomData = new object[] { 1f, 20f, 3f } });
		GhostBall ghost = Object.FindFirstObjectByType<GhostBall>();
		Assert.Equal(new Vector3(1f, 20f, 3f), ghost.transform.position);
		// With no GhostBallSpawner in the scene, a ghost spawned at y 20 is expected to get a
		// maxHeight of 55 and a chaseHeight of 20.
		Assert.Equal((55f, 20f), (ghost.maxHeight, ghost.chaseHeight));

		// Loading a scene removes the first ghost, so the next lookup finds only the new one. The
		// heights then come from the spawner's two transforms, and the object gets its name from
		// the spawner's prefab.
		UnityEngine.SceneManagement.SceneManager.LoadScene("Spawner");
		PhotonNetwork.Prefabs["GhostBallVariant"] = go => go.AddComponent<GhostBall>();
		GhostBallSpawner spawner = new GameObject("Spawner").AddComponent<GhostBallSpawner>();
		spawner.ghostBallPrefab = new GameObject("GhostBallVariant");
		spawner.maxHeightTransform = new Transform { position = new Vector3(0f, 90f, 0f) };
		spawner.chaseHeightTransform = new Transform { position = new Vector3(0f, 40f, 0f) };
		PhotonNetwork.ReceiveEvent(new EventData { Code = 189, CustomData = new object[] { 1f, 20f, 3f } });
		ghost = Object.FindFirstObjectByType<GhostBall>();
		Assert.Equal("GhostBallVariant", ghost.name);
		Assert.Equal((90f, 40f), (ghost.maxHeight, ghost.chaseHeight));
	}

	[Fact]
	public void OnlyTheMasterSpawnsAndOnlyFromThreeFiniteFloats()
	{
		PhotonNetwork.JoinRoom(true);
		// Each of these is rejected: null, two floats, a NaN, and three ints, which are not
		// floats.
		foreach (object data in new object[] { null, new object[] { 1f, 2f }, new object[] { 1f, float.NaN, 3f }, new object[] { 1, 2, 3 } })
			PhotonNetwork.ReceiveEvent(new EventData { Code = 188, CustomData = data });
		Assert.Null(Object.FindFirstObjectByType<Dynamite>());

		// A client that is not master ignores event 189 even when its data is valid.
		PhotonNetwork.JoinRoom(false);
		PhotonNetwork.ReceiveEvent(new EventData { Code = 189, CustomData = new object[] { 1f, 2f, 3f } });
		Assert.Null(Object.FindFirstObjectByType<GhostBall>());
	}
}
