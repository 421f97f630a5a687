/*
 * Loads a BepInEx plugin that applies its Harmony patches, holds static curse state shared with
 * those patches, and adds a Photon component that makes sure everyone in the room runs the same
 * mod version. On joining a room, each client publishes its version as a custom player property.
 * The master client then starts a timed check for every other player and closes the connection of
 * anyone whose matching version does not arrive in time. The master client also accepts two custom
 * events that carry a position and passes that position to spawn helpers. Two patches turn the
 * curse flag on when a soul is freed in phase 0 and turn it back off when a map initializes.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MadeInAPeak
{

    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class AbyssCurseModBase : BaseUnityPlugin
    {
        public const string ModGUID = "CYVANO.MadeInAPeak";
        public const string ModName = "MadeInAPeak Mod";
        /// <summary>
        /// ModVersion is also the network handshake value: peers must publish exactly this string,
        /// so changing it locks out players who run any other version.
        /// </summary>
        public const string ModVersion = "2.4.1.0";

        // Host uses this key to verify other players have the mod
        public const string NetworkPropertyKey = "MIP_VER";

        public static AbyssCurseModBase Instance;
        public static ManualLogSource mls;

        private void Awake()
        {
            // Only the first Awake sets Instance; any later instance leaves it pointing at the
            // first.
            if (Instance == null) Instance = this;
            mls = Logger;
            // Keeps the plugin object, and the security component added to it, alive across scene
            // loads.
            DontDestroyOnLoad(gameObject);

            // Attach Security Handler
            gameObject.AddComponent<LobbySecurityHandler>();
            // Runs before PatchAll, so the cached reflection data exists before any patched method
            // can execute.
            CharacterHeightPatch.InitReflection(); // Pre-cache reflection fields

            harmony.PatchAll();
            mls.LogInfo($"MadeInAPeak v{ModVersion} loaded successfully.");
        }

        /// <summary>
        /// The field initializer runs before Awake, so harmony is ready when PatchAll is called,
        /// and ModGUID serves as the Harmony id for these patches.
        /// </summary>
        private readonly Harmony harmony = new Harmony(ModGUID);

        // --- MOD STATE VARIABLES ---
        public static float localMaxHeight = float.MinValue;
        /// <summary>
        /// Both heights hold float.MinValue until a value is recorded; the soul-freed patch sets
        /// both to the character's current centre height.
        /// </summary>
        public static float ledgeAnchorY = float.MinValue;
        public static float ledgeRestTimer = 0f;
        public static float reviveGraceTimer = 0f;
        public static bool nadirSoulFreed = false;
    }

    // =============================================
    // LOBBY SECURITY & NETWORK LOGIC
    // =============================================
    public class LobbySecurityHandler : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        public const byte SpawnDynamiteEventCode = 188;
        public const byte SpawnGhostEventCode = 189;

        /// <summary>
        /// Static, so it is shared across instances and lasts until the next room join clears it;
        /// it holds the actor numbers that published exactly ModVersion.
        /// </summary>
        private static readonly HashSet<int> verifiedActors = new HashSet<int>();

        public override void OnEnable()
        {
            base.OnEnable();
            PhotonNetwork.AddCallbackTarget(this);
            // Photon only lets the master client close other players' connections while this is
            // enabled, and the kick in VerifyPlayerTimeout depends on it.
            PhotonNetwork.EnableCloseConnection = true;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        // When we join a room, tag our own player data
        public override void OnJoinedRoom()
        {
            // Verifications from a previous room are dropped because Photon actor numbers are only
            // meaningful within one room.
            verifiedActors.Clear();
            AbyssCurseModBase.nadirSoulFreed = false; // Fresh room, reset boss state!

            if (PhotonNetwork.LocalPlayer != null)
            {
                verifiedActors.Add(PhotonNetwork.LocalPlayer.ActorNumber);
                var props = new ExitGames.Client.Photon.Hashtable { { AbyssCurseModBase.NetworkPropertyKey, AbyssCurseModBase.ModVersion } };
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }

            // If I am host, verify everyone else who joined
            if (PhotonNetwork.IsMasterClient)
            {
                foreach (var p in PhotonNetwork.PlayerList)
                {
                    // Covers players who were already present when this client joined as master,
                    // since OnPlayerEnteredRoom only fires for later arrivals.
                    if (!p.IsLocal) StartCoroutine(VerifyPlayerTimeout(p));
                }
            }
        }

        // When someone else joins my room
        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            if (PhotonNetwork.IsMasterClient && newPlayer != null && !newPlayer.IsLocal)
            {
                StartCoroutine(VerifyPlayerTimeout(newPlayer));
            }
        }

        // Intercept the player's custom properties
        public override void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
        {
            if (targetPlayer == null || changedProps == null) return;

            // Runs on every client, not only the master; a missing or mismatched version adds
            // nothing and never removes an earlier entry.
            if (changedProps.TryGetValue(AbyssCurseModBase.NetworkPropertyKey, out object ver))
            {
                if (ver is string versionStr && versionStr == AbyssCurseModBase.ModVersion)
                {
                    verifiedActors.Add(targetPlayer.ActorNumber);
                    AbyssCurseModBase.mls.LogInfo($"Verified {targetPlayer.NickName} has MadeInAPeak.");
                }
            }
        }

        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            // Only the master client acts on these events; other clients ignore them.
            if (!PhotonNetwork.IsMasterClient) return;

            if (photonEvent.Code == SpawnDynamiteEventCode)
            {
                // A malformed payload is dropped silently and nothing is spawned.
                if (!TryReadPosition(photonEvent.CustomData, out Vector3 pos)) return;
                CharacterHeightPatch.DynamiteNetworkHelper.SpawnRoomDynamite(pos);
            }
            else if (photonEvent.Code == SpawnGhostEventCode)
            {
                if (!TryReadPosition(photonEvent.CustomData, out Vector3 pos)) return;
                CharacterHeightPatch.GhostNetworkHelper.SpawnGhost(pos);
            }
        }

        private static bool TryReadPosition(object customData, out Vector3 pos)
        {
            pos = Vector3.zero;
            // Expects an object array whose first three items are boxed floats; extra items are
            // ignored, and a double or int in any slot fails the match. Example: {1f, 2f, 3f}
            // gives (1, 2, 3), while {1f, NaN, 3f} returns false.
            if (!(customData is object[] data) || data.Length < 3) return false;
            if (!(data[0] is float x) || !(data[1] is float y) || !(data[2] is float z)) return false;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return false;
            pos = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Polls every 0.5 s of real time. With a 3.5 s budget it checks seven times (at 0, 0.5 …
        /// 3.0 s), then waits once more and kicks at about 3.5 s if no check succeeded.
        /// </summary>
        private System.Collections.IEnumerator VerifyPlayerTimeout(Photon.Realtime.Player player)
        {
            float timeout = 3.5f; // 3.5 seconds grace period
            while (timeout > 0)
            {
                // A player who has left ends the check quietly, so nobody is closed after leaving.
                if (player == null || System.Array.IndexOf(PhotonNetwork.PlayerList, player) < 0) yield break; // Player left
                if (verifiedActors.Contains(player.ActorNumber)) yield break; // Verified

                // Also check if player object exists but property update hasn't caught up
                if (player.CustomProperties != null && player.CustomProperties.TryGetValue(AbyssCurseModBase.NetworkPropertyKey, out object verObj))
                {
                    // Reads the property directly in case OnPlayerPropertiesUpdate has not fired
                    // yet; the same exact-string rule applies here.
                    if (verObj is string vStr && vStr == AbyssCurseModBase.ModVersion)
                    {
                        verifiedActors.Add(player.ActorNumber);
                        yield break;
                    }
                }

                timeout -= 0.5f;
                // Realtime waiting ignores the time scale, so a paused or slowed game does not
                // stretch the grace period.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            AbyssCurseModBase.mls.LogWarning($"[Security] Kicking {player.NickName}: Missing MadeInAPeak mod.");
            PhotonNetwork.CloseConnection(player);
        }
    }

    // =============================================
    // BOSS EVENT HOOK: NADIR
    // =============================================
    [HarmonyPatch(typeof(GlobalEvents), "TriggerSoulFreed")]
    public static class NadirSoulFreedPatch
    {
        [HarmonyPostfix]
        public static void Postfix(int phase)
        {
            // Harmony fills phase from the original method's parameter of the same name; any phase
            // other than 0 leaves the state untouched.
            if (phase != 0) return;

            AbyssCurseModBase.nadirSoulFreed = true;
            AbyssCurseModBase.mls?.LogInfo("[MadeInAPeak] Soul freed in Nadir! Void curse is now ACTIVE.");

            if (Character.localCharacter != null)
            {
                // Anchoring both heights to where the player stands now makes later height
                // tracking start from this point rather than from an older maximum.
                AbyssCurseModBase.localMaxHeight = Character.localCharacter.Center.y;
                AbyssCurseModBase.ledgeAnchorY = Character.localCharacter.Center.y;
                AbyssCurseModBase.ledgeRestTimer = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
    public static class MapInitResetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // The soul flag is cleared here as well as on room join, so every newly initialized
            // map starts with the curse off.
            AbyssCurseModBase.nadirSoulFreed = false;
            CharacterHeightPatch.isCalderaColdPhase = false;
            // -999 places the recorded times far before the start of play.
            CharacterHeightPatch.lastThermalShockEndTime = -999f;
            CharacterHeightPatch.lastGloomGhostTime = -999f;
            // Clears references held from the previous map's scene.
            CharacterHeightPatch.cachedAmbience = null;
            CharacterHeightPatch.cachedMainCamera = null;
        }
    }
}
