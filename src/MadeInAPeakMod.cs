/*
 * Loads a plugin that applies Harmony patches and keeps static curse state. It also adds a Photon
 * callback component. On the master client, that component checks that every other player
 * publishes this mod's exact version as a custom player property, and disconnects anyone who has
 * not done so within about 3.5 seconds. The component also turns two custom events carrying a
 * three-float position into spawn calls on CharacterHeightPatch helpers. Postfix patches switch
 * the curse flag on when phase 0 of the soul-freed event fires, and reset flags, timers, caches
 * and a running coroutine whenever a map initialises.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace MadeInAPeak
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class AbyssCurseModBase : BaseUnityPlugin
    {
        public const string ModGUID = "RR.MadeInAPeak";
        public const string ModName = "MadeInAPeak Mod";
        public const string ModVersion = "2.4.2.0";
        /// <summary>
        /// Custom player property key; a player counts as verified only when its value is a string
        /// exactly equal to ModVersion.
        /// </summary>
        public const string NetworkPropertyKey = "MIP_VER";

        public static AbyssCurseModBase Instance = null;
        private readonly Harmony harmony = new Harmony(ModGUID);
        public static ManualLogSource mls = null;

        /// <summary>
        /// float.MinValue marks these as unset until the soul-freed postfix copies the character's
        /// current height into them.
        /// </summary>
        public static float localMaxHeight = float.MinValue;
        public static float ledgeAnchorY = float.MinValue;
        public static float ledgeRestTimer = 0f;
        public static float reviveGraceTimer = 0f;

        public static bool nadirSoulFreed = false;

        private void Awake()
        {
            // Only the first plugin instance is stored, but the logger is reassigned on every
            // Awake.
            if (Instance == null) Instance = this;
            mls = base.Logger;

            // Keeps this object and the added handler component alive across scene loads, so their
            // callbacks keep firing.
            DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<LobbySecurityHandler>();

            // Reflection setup runs before PatchAll applies the patch classes.
            CharacterHeightPatch.InitReflection();
            harmony.PatchAll();

            mls.LogInfo($"MadeInAPeak v{ModVersion} loaded successfully.");
        }
    }

    public class LobbySecurityHandler : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        public const byte SpawnDynamiteEventCode = 188;
        public const byte SpawnGhostEventCode = 189;
        /// <summary>
        /// Actor numbers are only meaningful within one room, so the set is cleared on every join
        /// and refilled with the local player.
        /// </summary>
        private static HashSet<int> verifiedActors = new HashSet<int>();

        public override void OnEnable()
        {
            base.OnEnable();
            PhotonNetwork.AddCallbackTarget(this);
            // Photon's CloseConnection only works when this flag is enabled, and the timeout
            // coroutine relies on it to remove players.
            PhotonNetwork.EnableCloseConnection = true;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public override void OnJoinedRoom()
        {
            verifiedActors.Clear();
            AbyssCurseModBase.nadirSoulFreed = false;

            if (PhotonNetwork.LocalPlayer != null)
            {
                verifiedActors.Add(PhotonNetwork.LocalPlayer.ActorNumber);
                Hashtable table = new Hashtable { { AbyssCurseModBase.NetworkPropertyKey, AbyssCurseModBase.ModVersion } };
                PhotonNetwork.LocalPlayer.SetCustomProperties(table);
            }

            // A client that joins as master, for example by creating the room, starts a check for
            // every player already present.
            if (PhotonNetwork.IsMasterClient)
            {
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    if (!p.IsLocal) StartCoroutine(VerifyPlayerTimeout(p));
                }
            }
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (PhotonNetwork.IsMasterClient && newPlayer != null && !newPlayer.IsLocal)
            {
                StartCoroutine(VerifyPlayerTimeout(newPlayer));
            }
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            if (targetPlayer == null || changedProps == null) return;

            if (changedProps.TryGetValue(AbyssCurseModBase.NetworkPropertyKey, out object verObj))
            {
                // The as-cast yields null for a non-string value, so a value of the wrong type
                // never verifies a player.
                if ((verObj as string) == AbyssCurseModBase.ModVersion)
                {
                    verifiedActors.Add(targetPlayer.ActorNumber);
                    AbyssCurseModBase.mls.LogInfo($"Verified {targetPlayer.NickName} has MadeInAPeak.");
                }
            }
        }

        public void OnEvent(EventData photonEvent)
        {
            // Only the master client acts on these events, so other clients ignore them.
            if (!PhotonNetwork.IsMasterClient) return;

            if (photonEvent.Code == SpawnDynamiteEventCode)
            {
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
            // Needs at least three boxed floats; extra elements are ignored. For example {1f, 2f,
            // 3f} gives (1, 2, 3), while an int element, NaN or infinity makes the read fail.
            if (!(customData is object[] data) || data.Length < 3) return false;
            if (!(data[0] is float x) || !(data[1] is float y) || !(data[2] is float z)) return false;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return false;
            pos = new Vector3(x, y, z);
            return true;
        }

        private IEnumerator VerifyPlayerTimeout(Player player)
        {
            // The check runs at timeout 3.5, 3.0, down to 0.5, which is seven checks spaced 0.5 s
            // apart in real time, so scaled game time does not stretch the window. After the last
            // wait the loop exits and the kick follows.
            float timeout = 3.5f;
            while (timeout > 0f)
            {
                // A player who has already left ends the check without being kicked.
                if (player == null || Array.IndexOf(PhotonNetwork.PlayerList, player) < 0) yield break;
                if (verifiedActors.Contains(player.ActorNumber)) yield break;

                // This poll also covers properties set before the coroutine started, which
                // OnPlayerPropertiesUpdate may never report.
                if (player.CustomProperties != null && player.CustomProperties.TryGetValue(AbyssCurseModBase.NetworkPropertyKey, out object verObj))
                {
                    if ((verObj as string) == AbyssCurseModBase.ModVersion)
                    {
                        verifiedActors.Add(player.ActorNumber);
                        yield break;
                    }
                }
                timeout -= 0.5f;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // This is reached only when none of the seven checks found a matching version.
            AbyssCurseModBase.mls.LogWarning($"[Security] Kicking {player.NickName}: Missing MadeInAPeak mod.");
            PhotonNetwork.CloseConnection(player);
        }
    }

    [HarmonyPatch(typeof(GlobalEvents), "TriggerSoulFreed")]
    public static class NadirSoulFreedPatch
    {
        [HarmonyPostfix]
        public static void Postfix(int phase)
        {
            // Other phases leave the curse state untouched.
            if (phase != 0) return;

            AbyssCurseModBase.nadirSoulFreed = true;
            AbyssCurseModBase.mls?.LogInfo("[MadeInAPeak] Soul freed in Nadir! Void curse is now ACTIVE.");

            if (Character.localCharacter != null)
            {
                // Height tracking restarts from the character's current centre height, so values
                // from earlier in the climb are discarded.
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
            AbyssCurseModBase.nadirSoulFreed = false;
            CharacterHeightPatch.isCalderaColdPhase = false;
            CharacterHeightPatch.lastThermalShockEndTime = -999f;
            CharacterHeightPatch.lastGloomGhostTime = -999f;

            // Cached references belong to the previous scene, so they are cleared and must be
            // looked up again.
            CharacterHeightPatch.cachedAmbience = null;
            CharacterHeightPatch.cachedMainCamera = null;

            // The coroutine is stopped through the plugin instance; the null checks skip this step
            // when nothing is running or the plugin has not loaded.
            if (CharacterHeightPatch.thermalShockCoroutine != null && AbyssCurseModBase.Instance != null)
            {
                AbyssCurseModBase.Instance.StopCoroutine(CharacterHeightPatch.thermalShockCoroutine);
                CharacterHeightPatch.thermalShockCoroutine = null;
            }
        }
    }
}
