/*
 * Checks the master's mod check on room members. Each player publishes the mod version under
 * MIP_VER. After a delay, the master kicks anyone who has no version or a different one. A client
 * that is not master kicks no one.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace MadeInAPeak.Tests;

public class LobbyTests : GameTest
{
	private static Hashtable Version(string version) => new Hashtable { { "MIP_VER", version } };

	[Fact]
	public void TheMasterKicksAPlayerWithoutTheModAndKeepsOneWithIt()
	{
		var bob = new Player(2, "Bob");
		var ann = new Player(3, "Ann");
		PhotonNetwork.JoinRoom(true, bob, ann);
		Assert.Equal("2.4.2.0", PhotonNetwork.LocalPlayer.CustomProperties["MIP_VER"]);
		ann.SetCustomProperties(Version("2.4.2.0"));
		Assert.Contains("Verified Ann has MadeInAPeak.", Log.ToString());

		// Each of the seven 0.5 s waits ends on the first frame at or after its time.
		Run(3.3f);
		Assert.Equal(3, PhotonNetwork.PlayerList.Length);
		// The seven waits add up to 3.5 s. At 3.3 s Bob is still in the room, and by 4.3 s he has
		// been kicked.
		Run(1f);
		Assert.Equal(new[] { PhotonNetwork.LocalPlayer, ann }, PhotonNetwork.PlayerList);
		Assert.Contains("[Warning:MadeInAPeak Mod] [Security] Kicking Bob: Missing MadeInAPeak mod.", Log.ToString());
	}

	[Fact]
	public void NewcomersAreKickedUnlessTheyHaveTheSameVersionOrLeft()
	{
		var gus = new Player(3, "Gus");
		PhotonNetwork.JoinRoom(true, gus);
		gus.SetCustomProperties(Version("2.4.2.0"));
		// Joining again as master leaves only the local player, so Gus is not in the final list.
		PhotonNetwork.JoinRoom(true);
		var carl = new Player(3, "Carl");
		carl.CustomProperties["MIP_VER"] = "2.4.1.0";
		var dana = new Player(4, "Dana");
		dana.CustomProperties["MIP_VER"] = "2.4.2.0";
		var eve = new Player(5, "Eve");
		foreach (Player newcomer in new[] { carl, dana, eve }) PhotonNetwork.PlayerEntered(newcomer);
		// Eve leaves before the check runs, so she is neither kicked nor listed. Carl's older
		// version gets him kicked, and Dana's matching version lets her stay.
		PhotonNetwork.PlayerLeft(eve);

		Run(4.5f);

		Assert.Equal(new[] { PhotonNetwork.LocalPlayer, dana }, PhotonNetwork.PlayerList);
		Assert.Contains("Kicking Carl", Log.ToString());
		Assert.DoesNotContain("Kicking Eve", Log.ToString());
	}

	[Fact]
	public void AClientThatIsNotMasterChecksNoOne()
	{
		PhotonNetwork.JoinRoom(false, new Player(2, "Finn"));
		PhotonNetwork.PlayerEntered(new Player(3, "Gwen"));

		Run(4.5f);

		Assert.Equal(3, PhotonNetwork.PlayerList.Length);
		Assert.DoesNotContain("Kicking Finn", Log.ToString());
	}
}
