/*
 * After each local character update, this code tracks the highest point the character has reached.
 * Once the character falls far enough below it, it applies a set of afflictions chosen by area.
 * heightPatch resets the reference on death, during the revive grace window, on new highs and
 * below the minimum altitude, and lets it slide down while the character stays inside a vertical
 * band. DetectCurrentArea names the area from the peak check, another mod's stage data read by
 * reflection, or the map handler, and IsInClimbingSection gates that name. ApplyCurseLocal turns
 * the name into statuses, timed afflictions, falls, coroutines and spawns routed through the
 * master client. Static fields carry the reflection handles, cached scene objects, and the Caldera
 * phase and cooldown state between frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace MadeInAPeak;

/// <summary>
/// Harmony runs heightPatch as a postfix of Character.Update, so it executes every frame for every
/// character after the game's own update.
/// </summary>
[HarmonyPatch(typeof(Character), "Update")]
internal class CharacterHeightPatch
{
	/// <summary>
	/// This is set before the lookups run, so a failing lookup is never retried and any handle it
	/// missed stays null for the session.
	/// </summary>
	private static bool reflectionInitialized = false;

	/// <summary>
	/// Becomes true only when the FinalAscent type resolves, and it gates the reflective read of
	/// its static Active property.
	/// </summary>
	private static bool tfaModPresent = false;

	private static PropertyInfo tfaActiveProp;

	private static FieldInfo tfaVoidActiveField;

	/// <summary>
	/// This static property yields the current stage object, whose SegmentIndex, ChainIndex and
	/// Title fields are read through the three handles below.
	/// </summary>
	private static PropertyInfo tfaCurrentStageProp;

	private static FieldInfo tfaSegIndexField;

	private static FieldInfo tfaChainIndexField;

	private static FieldInfo tfaTitleField;

	/// <summary>
	/// One instance is shared by every shake loop, so no new yield object is allocated per frame.
	/// </summary>
	private static readonly WaitForEndOfFrame cachedEndOfFrame = new WaitForEndOfFrame();

	/// <summary>
	/// This is filled lazily by IsInClimbingSection. Unity's null comparison treats a destroyed
	/// object as null, so a new scene triggers a fresh search.
	/// </summary>
	internal static AmbienceAudio cachedAmbience;

	/// <summary>
	/// This is filled lazily by DoScreenShake and found again whenever the cached camera compares
	/// null.
	/// </summary>
	internal static Camera cachedMainCamera;

	/// <summary>
	/// The cache maps a stinger field name to its FieldInfo. A lookup that fails is cached as null,
	/// so a missing field is searched for only once.
	/// </summary>
	private static readonly Dictionary<string, FieldInfo> stingerFieldCache = new Dictionary<string, FieldInfo>();

	/// <summary>
	/// Starting at -999 lets the first Gloom check pass: Time.time minus -999 is at least 999,
	/// which meets any cooldown up to that size.
	/// </summary>
	public static float lastGloomGhostTime = -999f;

	/// <summary>
	/// While true, Caldera curses add Cold instead of Hot and cannot start a new shock. Death or
	/// ghost state clears it, and so does the end or abort of ThermalShockRoutine.
	/// </summary>
	public static bool isCalderaColdPhase = false;

	/// <summary>
	/// The -999 start makes the cooldown check in the Caldera case pass before any shock has run.
	/// </summary>
	public static float lastThermalShockEndTime = -999f;

	/// <summary>
	/// This stays non-null while a shock runs, which blocks a second start. Death handling stops
	/// the routine through it.
	/// </summary>
	internal static Coroutine thermalShockCoroutine = null;

	/// <summary>
	/// The routine runs on the mod's instance because this static class cannot host coroutines.
	/// Without an instance, nothing happens.
	/// </summary>
	private static void ApplyTemporarySkeleton(Character character, float duration)
	{
		if (character == null || character.data == null) return;
		if (AbyssCurseModBase.Instance != null)
		{
			AbyssCurseModBase.Instance.StartCoroutine(TemporarySkeletonRoutine(character, duration));
		}
	}

	private static IEnumerator TemporarySkeletonRoutine(Character character, float duration)
	{
		if (character == null || character.data == null || character.refs?.afflictions == null) yield break;

		// An existing skeleton is left alone, so the revert at the end can never undo a skeleton
		// state this routine didn't create.
		if (character.data.isSkeleton)
		{
			yield break;
		}

		// Curse is read before the switch and written back after it, so the Curse value after
		// SetSkeleton equals the value before, whatever the switch does to it.
		float originalCurse = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
		character.data.SetSkeleton(true);
		character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, originalCurse);

		yield return new WaitForSeconds(duration);

		// The revert is skipped if the character is gone or dead. It preserves Curse the same way,
		// so curse gained during the window is kept.
		if (character != null && character.data != null && !character.data.dead)
		{
			float curseBeforeRevert = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
			character.data.SetSkeleton(false);
			character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, curseBeforeRevert);
		}
	}

	/// <summary>
	/// Types are resolved by full name. A mod that is not loaded leaves its handles null, and every
	/// reader checks for null before use. Any exception is swallowed.
	/// </summary>
	internal static void InitReflection()
	{
		if (reflectionInitialized) return;
		reflectionInitialized = true;
		try
		{
			var tfaType = AccessTools.TypeByName("TrueFinalAscent.FinalAscent");
			if (tfaType != null)
			{
				tfaModPresent = true;
				tfaActiveProp = AccessTools.Property(tfaType, "Active");
			}

			// The VoidBiome type is looked up on its own, so its flag can be found even when the
			// FinalAscent type is missing.
			var voidBiomeType = AccessTools.TypeByName("VoidBiome");
			if (voidBiomeType != null)
				tfaVoidActiveField = AccessTools.Field(voidBiomeType, "VoidBiomeActive");

			var segmentsType = AccessTools.TypeByName("TrueFinalAscent.FinalAscentSegments");
			if (segmentsType != null)
				tfaCurrentStageProp = AccessTools.Property(segmentsType, "CurrentStage");

			var stageType = AccessTools.TypeByName("TrueFinalAscent.FinalAscentStage");
			if (stageType != null)
			{
				tfaSegIndexField = AccessTools.Field(stageType, "SegmentIndex");
				tfaChainIndexField = AccessTools.Field(stageType, "ChainIndex");
				tfaTitleField = AccessTools.Field(stageType, "Title");
			}
		}
		catch { }
	}

	/// <summary>
	/// The method returns true if the other mod's static Active is true or the room's custom
	/// property "FA" is boolean true. A failed reflective read falls through to the room check. If
	/// only the room flag is set, DetectCurrentArea finds the stage handles null and drops to the
	/// map handler.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool IsFinalAscentActive()
	{
		if (tfaModPresent && tfaActiveProp != null)
		{
			try
			{
				if (tfaActiveProp.GetValue(null) is bool active && active)
					return true;
			}
			catch { }
		}

		// Check room properties for FA flag
		if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom?.CustomProperties != null)
		{
			if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("FA", out object faFlag) && faFlag is bool fa && fa)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The item is dropped only when a slot is selected. The RPC drops it on all clients at its
	/// current position with a downward velocity of 2, then the slot is unequipped locally.
	/// </summary>
	private static void DropHeldItem(Character character)
	{
		if (character == null || character.data?.currentItem == null || character.refs?.items == null) return;

		if (character.refs.items.currentSelectedSlot.IsSome)
		{
			Item item = character.data.currentItem;
			byte slotID = character.refs.items.currentSelectedSlot.Value;
			ItemSlot slot = character.player?.GetItemSlot(slotID);

			// && binds tighter than ||, so this returns when the slot is null, or when a prefab
			// exists and cannot be dropped. A slot with no prefab is still dropped.
			if (slot == null || slot.prefab != null && !slot.prefab.UIData.canDrop)
			{
				return; // Cannot drop this item (e.g. Haruspex's booklet)
			}

			// Photon matches RPC arguments by position, so this order must match the parameter
			// list of DropItemRpc.
			character.refs.items.photonView.RPC(
				"DropItemRpc",
				RpcTarget.All,
				0f,
				slotID,
				item.transform.position,
				Vector3.down * 2f,
				item.transform.rotation,
				slot.data,
				false
			);

			// Force unequip so inventory UI updates
			character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
		}
	}

	/// <summary>
	/// Every branch that resets the reference returns early. Only a frame that ends with the drop
	/// past the threshold reaches area detection.
	/// </summary>
	[HarmonyPostfix]
	private static void heightPatch(Character __instance)
	{
		// The height state lives in single static fields, so only the local, non-bot player with a
		// player object and afflictions may write it.
		if (
			__instance == null
			|| !__instance.IsLocal
			|| __instance.isBot
			|| __instance.player == null
			|| __instance.refs?.afflictions == null
		)
		{
			return;
		}

		float currentHeight = __instance.Center.y;

		// Handle death or ghost state: reset grace timer for respawn
		if (__instance.IsGhost || __instance.data.dead)
		{
			// Pinning all three values to the current height means the fall into death, or the
			// ghost's movement, never counts as a drop.
			AbyssCurseModBase.localMaxHeight = currentHeight;
			AbyssCurseModBase.ledgeAnchorY = currentHeight;
			AbyssCurseModBase.ledgeRestTimer = 0f;
			AbyssCurseModBase.reviveGraceTimer = 3.0f; // 3-second grace on respawn
			isCalderaColdPhase = false;
			// The shock is stopped so its conversions and phase flag do not run on after death.
			if (thermalShockCoroutine != null && AbyssCurseModBase.Instance != null)
			{
				AbyssCurseModBase.Instance.StopCoroutine(thermalShockCoroutine);
				thermalShockCoroutine = null;
			}
			return;
		}

		// If within respawn grace period, hold height at spawn position
		if (AbyssCurseModBase.reviveGraceTimer > 0f)
		{
			// The countdown runs per frame while the reference follows the character. With 3
			// seconds at 60 fps this takes about 180 frames, so any settling after respawn is
			// ignored.
			AbyssCurseModBase.reviveGraceTimer -= Time.deltaTime;
			AbyssCurseModBase.localMaxHeight = currentHeight;
			AbyssCurseModBase.ledgeAnchorY = currentHeight;
			AbyssCurseModBase.ledgeRestTimer = 0f;
			return;
		}

		// float.MinValue marks an unset reference. The first tracked frame adopts the current
		// height and carries on with a drop of 0.
		if (AbyssCurseModBase.localMaxHeight == float.MinValue)
		{
			AbyssCurseModBase.localMaxHeight = currentHeight;
			AbyssCurseModBase.ledgeAnchorY = currentHeight;
			AbyssCurseModBase.ledgeRestTimer = 0f;
		}

		// Climbing only raises the reference and returns, so upward motion can never trigger a
		// curse.
		if (currentHeight > AbyssCurseModBase.localMaxHeight)
		{
			AbyssCurseModBase.localMaxHeight = currentHeight;
			AbyssCurseModBase.ledgeAnchorY = currentHeight;
			AbyssCurseModBase.ledgeRestTimer = 0f;
			return;
		}

		// ── Ledge rest: "lie down to rest" to fall below leniency without curse ──

		// Nothing to evaluate if we are not in the mountain climbing phase (for every path)
		if (currentHeight <= CurseSettings.MinimumAltitudeForCurse)
		{
			// Below the minimum altitude the reference follows the character, so a drop that
			// starts down here never counts later.
			AbyssCurseModBase.localMaxHeight = currentHeight;
			AbyssCurseModBase.ledgeAnchorY = currentHeight;
			AbyssCurseModBase.ledgeRestTimer = 0f;
			return;
		}

		// If our height is roughly flat (within 1.5m of anchor)
		if (Mathf.Abs(currentHeight - AbyssCurseModBase.ledgeAnchorY) <= CurseSettings.LedgeVerticalBand)
		{
			// Time in the band adds up while the anchor stays fixed. The anchor moves only when
			// the character leaves the band.
			AbyssCurseModBase.ledgeRestTimer += Time.deltaTime;
			
			// Shift our reference max height down towards our current height
			if (AbyssCurseModBase.localMaxHeight > currentHeight)
			{
				// The reference slides at 1.5/2.25, about 0.667 m per second. At 60 fps that is
				// about 0.011 m per frame, so a reference 3 m above the character takes about 4.5
				// s of resting to meet it.
				float slideSpeed = 1.5f / 2.25f;
				float step = slideSpeed * Time.deltaTime;
				AbyssCurseModBase.localMaxHeight = Mathf.MoveTowards(AbyssCurseModBase.localMaxHeight, currentHeight, step);
			}
		}
		else
		{
			// Leaving the band re-anchors at the current height. The reference stops sliding until
			// the character settles in a band around the new anchor.
			AbyssCurseModBase.ledgeAnchorY = currentHeight;
			AbyssCurseModBase.ledgeRestTimer = 0f;
		}

		// Recalculate drop amount based on the slid-down reference!
		float dropAmount = AbyssCurseModBase.localMaxHeight - currentHeight;

		// Verify the drop exceeds the leniency threshold
		if (dropAmount < CurseSettings.HeightDropTriggerDistance)
		{
			// Below the threshold the reference is kept, so the drop keeps counting from it on
			// later frames. With a threshold of 8, a reference of 120 and a height of 113 give a
			// drop of 7, which returns; one more metre down triggers.
			return;
		}

		// It dropped more than the leniency threshold! Reset reference height and seal the exploit
		AbyssCurseModBase.localMaxHeight = currentHeight;
		// The reset happens before the area check. One fall therefore yields at most one curse,
		// and a fall outside a climbing section is discarded, not deferred.
		AbyssCurseModBase.ledgeAnchorY = currentHeight;
		AbyssCurseModBase.ledgeRestTimer = 0f;

		string area = DetectCurrentArea();

		// 🚨 HEIGHT CURSE WON'T WORK BEFORE SHORE OR IN PEAK
		if (!IsInClimbingSection(area))
		{
			return;
		}

		ApplyCurseLocal(__instance, area);
	}

	/// <summary>
	/// The area name from DetectCurrentArea picks one case. Each helper skips nonpositive amounts
	/// or durations, so a setting of 0 turns that part off.
	/// </summary>
	private static void ApplyCurseLocal(Character character, string area)
	{
		switch (area)
		{
			case "Shore":
				// Crab is added now and the same amount is taken away after the decay duration.
				ApplyCrabWithDecay(character, CurseSettings.ShoreCrabAmount, CurseSettings.ShoreCrabDecayDuration);
				break;

			case "Tropics":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Poison, CurseSettings.TropicsPoison);
				TriggerFall(character, CurseSettings.TropicsStumbleDuration);
				break;

			case "Roots":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Spores, CurseSettings.RootsSpores);
				ApplyNumbnessLocal(character, CurseSettings.RootsNumbDuration);
				break;

			case "Alpine":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Cold, CurseSettings.AlpineCold);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Drowsy, CurseSettings.AlpineDrowsy);
				ApplyBlindnessLocal(character, CurseSettings.AlpineBlindDuration);
				break;

			case "Mesa":
				// With no DayNightManager it counts as day. Otherwise isDay is compared against
				// 0.5.
				bool isDay = DayNightManager.instance == null || DayNightManager.instance.isDay >= 0.5f;
				if (isDay)
				{
					AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Hot, CurseSettings.MesaHotDay);
				}
				// Skeletons receive no thorns.
				if (!character.data.isSkeleton)
				{
					character.refs.afflictions.AddThorns(0, CurseSettings.MesaPhysicalThorns);
				}
				// Dynamite spawns 0.8 below the character's centre. A client that is not master
				// only sends a request.
				Vector3 mesaSpawnPos = new Vector3(character.Center.x, character.Center.y - 0.8f, character.Center.z);
				DynamiteNetworkHelper.RequestSpawnDynamite(mesaSpawnPos);
				break;

			case "Caldera":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Hunger, CurseSettings.CalderaHunger);
				if (isCalderaColdPhase)
				{
					AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Cold, CurseSettings.CalderaColdInShock);
				}
				else
				{
					AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Hot, CurseSettings.CalderaHot);
					// A shock starts only in the hot phase, after the cooldown, and when none is
					// running. If the last shock ended at 100 and the cooldown is 10, a curse at
					// 105 starts nothing and one at 111 starts a shock.
					if (Time.time - lastThermalShockEndTime >= CurseSettings.ThermalShockCooldown && thermalShockCoroutine == null)
					{
						if (AbyssCurseModBase.Instance != null)
						{
							thermalShockCoroutine = AbyssCurseModBase.Instance.StartCoroutine(ThermalShockRoutine(character));
						}
					}
				}
				break;

			case "TheKiln":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Injury, CurseSettings.KilnInjury);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Curse, CurseSettings.KilnCurse);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Hot, CurseSettings.KilnHot);
				AddStatusLocal(character, (CharacterAfflictions.STATUSTYPE)13, CurseSettings.KilnPetrify);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Web, CurseSettings.KilnWeb);
				break;

			case "Gloom":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Drowsy, CurseSettings.GloomDrowsy);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Curse, CurseSettings.GloomCurse);
				ApplyNumbnessLocal(character, CurseSettings.GloomNumbDuration);

				// Spawn ghost ball behind the character, 20 seconds cooldown
				if (Time.time - lastGloomGhostTime >= CurseSettings.GloomGhostCooldown)
				{
					// The time is stamped before the spawn request, so a spawn that fails still
					// uses up the cooldown.
					lastGloomGhostTime = Time.time;
					// The ghost spawns 4.5 m behind the direction the character faces and 0.5 m
					// up.
					Vector3 spawnPos = character.Center - character.transform.forward * 4.5f + Vector3.up * 0.5f;
					GhostNetworkHelper.RequestSpawnGhost(spawnPos);
				}
				break;

			case "TheCitadel":
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Injury, CurseSettings.CitadelInjury);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Curse, CurseSettings.CitadelCurse);
				AddStatusLocal(character, (CharacterAfflictions.STATUSTYPE)13, CurseSettings.CitadelPetrify);
				ApplyNumbnessLocal(character, CurseSettings.CitadelNumbDuration);
				TriggerFall(character, CurseSettings.CitadelStumbleDuration);
				ApplyCrabWithDecay(character, CurseSettings.CitadelCrabAmount, CurseSettings.CitadelCrabDecayDuration);
				// The held item is dropped after the fall and the other effects have been sent.
				DropHeldItem(character);
				break;

			case "Void":
				// The Void curse only applies once Nadir's soul has been freed
				if (!AbyssCurseModBase.nadirSoulFreed) return;

				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Curse, CurseSettings.VoidCurse);
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Injury, CurseSettings.VoidInjury);
				ApplyBlindnessLocal(character, CurseSettings.VoidBlindDuration);
				TriggerFall(character, CurseSettings.VoidCollapseDuration);
				// The 12-second skeleton reverts through TemporarySkeletonRoutine unless the
				// character dies first.
				ApplyTemporarySkeleton(character, 12.0f);
				DropHeldItem(character);
				break;

			default:
				AbyssCurseModBase.localMaxHeight = -1f;
				break;
		}
	}

	/// <summary>
	/// The routine runs in order: warning shake, heat turned to cold, 8 s calm phase, rebound
	/// shake, cold turned to heat, then cooldown stamp. Each shake is started as a separate
	/// coroutine and awaited, so the steps run in sequence.
	/// </summary>
	private static IEnumerator ThermalShockRoutine(Character character)
	{
		// 1. TRIGGER TEMPORARY 5-SECOND THERMAL SHOCK OR FREEZING PHASE
		yield return AbyssCurseModBase.Instance.StartCoroutine(DoScreenShake(CurseSettings.ThermalShockInitialWarningDuration, 0.08f));

		// Aborting here clears both the phase flag and the handle, so a later curse can start a
		// new shock. The cooldown time is left unchanged.
		if (character == null || character.refs?.afflictions == null || character.data.dead)
		{
			isCalderaColdPhase = false;
			thermalShockCoroutine = null;
			yield break;
		}

		// 2. THERMAL SHOCK: CONVERT HEAT TO TEMPORARY COLD (1.5x) OR BASE COLD (0.1)
		float currentHeat = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
		// All Hot is moved into Cold. With Hot 0.2 and a multiplier m, Hot becomes 0 and Cold
		// rises by 0.2 times m. With no Hot, a flat 0.1 Cold is added.
		if (currentHeat > 0f)
		{
			character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hot, 0f);
			float coldToAdd = currentHeat * CurseSettings.ThermalShockHeatToColdMultiplier;
			AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Cold, coldToAdd);
		}
		else
		{
			AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Cold, 0.10f);
		}

		// 3. TOGGLE MODE: WAIT 8s CALM PHASE
		isCalderaColdPhase = true;
		// Caldera curses add Cold during the calm phase.
		yield return new WaitForSeconds(8f);

		// 4. TOGGLE BACK TO HOT PHASE WITH ANOTHER 4-SECOND TREMOR & SCREEN SHAKE
		yield return AbyssCurseModBase.Instance.StartCoroutine(DoScreenShake(CurseSettings.ThermalShockReboundWarningDuration, 0.12f));

		// The phase is cleared before the heat surge, so curses from here on add Hot again.
		isCalderaColdPhase = false;

		// 5. POST-TREMOR HEAT SURGE: CONVERT REMAINING TEMPORARY COLD TO HEAT (2.5x)
		if (character != null && character.refs?.afflictions != null && !character.data.dead)
		{
			// All Cold goes into the surge, including Cold that did not come from the shock.
			float remainingCold = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
			if (remainingCold > 0f)
			{
				character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0f);
				float heatToAdd = remainingCold * CurseSettings.ThermalShockColdToHeatMultiplier;
				AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Hot, heatToAdd);
			}
		}

		// Start 10-second cooldown on completion of the thermal shock sequence
		lastThermalShockEndTime = Time.time;
		// The handle is cleared last, so a new shock cannot begin until the cooldown stamp is
		// written.
		thermalShockCoroutine = null;
	}

	/// <summary>
	/// Each frame's offset is applied on top of the camera position, and the last offset is removed
	/// at the end, so any other camera movement in between is kept.
	/// </summary>
	private static IEnumerator DoScreenShake(float duration, float intensity)
	{
		float elapsed = 0f;
		// The camera is cached once and looked up again only when the cached one compares null.
		if (cachedMainCamera == null)
		{
			cachedMainCamera = Camera.main;
		}
		if (cachedMainCamera == null)
		{
			// With no camera, the routine still waits the full duration, so the thermal shock
			// keeps its timing.
			yield return new WaitForSeconds(duration);
			yield break;
		}

		Transform camTransform = cachedMainCamera.transform;
		Vector3 applied = Vector3.zero;

		while (elapsed < duration)
		{
			// Once per frame, after rendering, the last jitter is taken back and a new one is
			// added, so the camera doesn't drift. The amplitude only falls to 80% of intensity by
			// the end.
			yield return cachedEndOfFrame;

			if (camTransform != null)
			{
				// With intensity 0.08 at the halfway point, the jitter radius is 0.08 × (1 − 0.5 ×
				// 0.2) = 0.072.
				Vector3 jitter = UnityEngine.Random.insideUnitSphere * intensity * (1.0f - (elapsed / duration) * 0.2f);
				camTransform.position += jitter - applied;
				applied = jitter;
			}
			// Elapsed time grows by the frame's deltaTime after each end-of-frame yield, so the
			// loop runs about duration seconds of frames.
			elapsed += Time.deltaTime;
		}
		// The last jitter is removed at the end, so the camera returns to its unshaken offset.
		if (camTransform != null) camTransform.position -= applied;
	}

	/// <summary>
	/// Amounts at or below 0 are ignored. An exception from AddStatus is logged and does not abort
	/// the rest of the curse.
	/// </summary>
	private static void AddStatusLocal(Character character, CharacterAfflictions.STATUSTYPE type, float amount)
	{
		if (amount <= 0f || character == null || character.refs?.afflictions == null) return;
		try
		{
			character.refs.afflictions.AddStatus(type, amount);
		}
		catch (Exception ex)
		{
			AbyssCurseModBase.mls?.LogError($"Failed AddStatus {type}: {ex.Message}");
		}
	}

	/// <summary>
	/// Each call adds a new Affliction_Numb whose totalTime is the requested duration.
	/// </summary>
	private static void ApplyNumbnessLocal(Character character, float duration)
	{
		if (duration <= 0f || character == null || character.refs?.afflictions == null) return;
		try
		{
			CharacterAfflictions afflictions = character.refs.afflictions;
			Affliction_Numb affliction = new Affliction_Numb();
			affliction.totalTime = duration;
			afflictions.AddAffliction(affliction);
		}
		catch (Exception ex)
		{
			AbyssCurseModBase.mls.LogError($"Failed Numbness: {ex.Message}");
		}
	}

	/// <summary>
	/// Each call adds a new Affliction_Blind whose totalTime is the requested duration, in the same
	/// way as numbness.
	/// </summary>
	private static void ApplyBlindnessLocal(Character character, float duration)
	{
		if (duration <= 0f || character == null || character.refs?.afflictions == null) return;
		try
		{
			CharacterAfflictions afflictions = character.refs.afflictions;
			Affliction_Blind affliction = new Affliction_Blind();
			affliction.totalTime = duration;
			afflictions.AddAffliction(affliction);
		}
		catch (Exception ex)
		{
			AbyssCurseModBase.mls.LogError($"Failed Blindness: {ex.Message}");
		}
	}

	private static void TriggerFall(Character character, float seconds)
	{
		if (character == null || character.refs?.view == null) return;
		// The fall is sent to all clients with the given seconds and 0 as its second argument.
		character.refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
	}

	/// <summary>
	/// The routine only subtracts the amount added here, so Crab gained from other sources during
	/// the window stays.
	/// </summary>
	private static void ApplyCrabWithDecay(Character character, float amount, float duration)
	{
		AddStatusLocal(character, CharacterAfflictions.STATUSTYPE.Crab, amount);

		if (AbyssCurseModBase.Instance != null)
		{
			AbyssCurseModBase.Instance.StartCoroutine(CrabDecayRoutine(character, amount, duration));
		}
	}

	private static IEnumerator CrabDecayRoutine(Character character, float amount, float duration)
	{
		yield return new WaitForSeconds(duration);
		if (character != null && character.refs?.afflictions != null)
		{
			// After the wait, exactly the added amount is subtracted, even if the character's Crab
			// value changed in the meantime.
			character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Crab, amount, false, false);
		}
	}

	/// <summary>
	/// Peak always blocks the curse. Shore, TheKiln and TheCitadel always allow it, and Void
	/// depends on nadirSoulFreed. The other areas wait for their ambience stinger to have played.
	/// </summary>
	private static bool IsInClimbingSection(string area)
	{
		if (area == "Peak") return false;
		if (area == "Shore") return true;

		if (area == "Void")
		{
			return AbyssCurseModBase.nadirSoulFreed;
		}

		if (area == "TheKiln" || area == "TheCitadel")
		{
			return true;
		}

		if (cachedAmbience == null)
		{
			cachedAmbience = UnityEngine.Object.FindFirstObjectByType<AmbienceAudio>();
		}

		// With no AmbienceAudio in the scene, the curse is allowed.
		if (cachedAmbience == null) return true;

		// Paired areas share one flag, so a stinger that has played enables both areas of the
		// pair.
		switch (area)
		{
			case "Tropics":
			case "Roots":
				return ReadStingerFlag("playedTropicsOrRoots");

			case "Alpine":
			case "Mesa":
				return ReadStingerFlag("playedAlpineOrMesa");

			case "Caldera":
			case "Gloom":
				return ReadStingerFlag("playedCalderaOrGloom");

			default:
				return true;
		}
	}

	/// <summary>
	/// The method returns the field's boolean value. A missing field, a missing ambience object or
	/// a non-bool value all count as true.
	/// </summary>
	private static bool ReadStingerFlag(string fieldName)
	{
		if (!stingerFieldCache.TryGetValue(fieldName, out FieldInfo field))
		{
			field = AccessTools.Field(typeof(AmbienceAudio), fieldName);
			stingerFieldCache[fieldName] = field;
		}
		if (field != null && cachedAmbience != null && field.GetValue(cachedAmbience) is bool val)
		{
			return val;
		}
		return true;
	}

	private static string DetectCurrentArea()
	{
		// 1. ALWAYS CHECK LOCAL CHARACTER FIRST! (Absolute highest priority override)
		try
		{
			// The peak test comes first, so at the peak no other source can name a climbing area.
			if (Singleton<MountainProgressHandler>.Instance != null && Character.localCharacter != null)
			{
				if (Singleton<MountainProgressHandler>.Instance.IsAtPeak(Character.localCharacter.Center))
				{
					return "Peak";
				}
			}
		}
		catch { }

		// 2. IF TFA IS ACTIVE: Read physical TFA FinalAscentStage chain from TrueFinalAscent.dll!
		if (IsFinalAscentActive())
		{
			try
			{
				// A null value from the void flag counts as false. When the flag is true, Void
				// takes priority over the stage.
				if (tfaVoidActiveField != null && (bool)(tfaVoidActiveField.GetValue(null) ?? false))
				{
					return "Void";
				}

				if (tfaCurrentStageProp != null)
				{
					object currentStage = tfaCurrentStageProp.GetValue(null);
					if (currentStage != null)
					{
						// Missing handles or null values count as index 0. For example, segment 2
						// with chain 1 gives Mesa, and segment 4 with chain 3 gives TheCitadel.
						int segIndex = tfaSegIndexField != null ? (int)(tfaSegIndexField.GetValue(currentStage) ?? 0) : 0;
						int chainIndex = tfaChainIndexField != null ? (int)(tfaChainIndexField.GetValue(currentStage) ?? 0) : 0;
						string stageTitle = tfaTitleField != null ? (tfaTitleField.GetValue(currentStage) as string ?? "") : "";

						switch (segIndex)
						{
							case 0: return "Shore";
							case 1: return (chainIndex == 0) ? "Tropics" : "Roots";
							case 2: return (chainIndex == 0) ? "Alpine" : "Mesa";
							case 3: return "Caldera";
							case 4:
								if (chainIndex == 0) return "TheKiln";
								if (chainIndex == 1) return "Gloom";
								if (chainIndex >= 2) return "TheCitadel";
								break;
						}

						// A segment with no case, or a negative chain in segment 4, falls back to
						// these checks on the stage title. The first substring that matches wins.
						if (stageTitle.Contains("SHORE")) return "Shore";
						if (stageTitle.Contains("TROPICS")) return "Tropics";
						if (stageTitle.Contains("ROOTS")) return "Roots";
						if (stageTitle.Contains("ALPINE")) return "Alpine";
						if (stageTitle.Contains("MESA")) return "Mesa";
						if (stageTitle.Contains("CALDERA")) return "Caldera";
						if (stageTitle.Contains("KILN")) return "TheKiln";
						if (stageTitle.Contains("GLOOM")) return "Gloom";
						if (stageTitle.Contains("CITADEL")) return "TheCitadel";
					}
				}
			}
			catch { }
		}

		// 3. FALLBACK: Detect biome/zone/void using custom coordinates (unmodded or if TFA stage check fails)
		string zone = Singleton<MapHandler>.Instance?.GetCurrentSegment().ToString() ?? "";
		// Both strings come from enum ToString and compare without regard to case. Void is tested
		// first, so either source reporting Void wins.
		string biome = Singleton<MapHandler>.Instance?.GetCurrentBiome().ToString() ?? "";

		if (zone.Equals("Void", StringComparison.OrdinalIgnoreCase) || biome.Equals("Void", StringComparison.OrdinalIgnoreCase))
			return "Void";

		if (zone.Equals("Beach", StringComparison.OrdinalIgnoreCase) || biome.Equals("Shore", StringComparison.OrdinalIgnoreCase))
			return "Shore";

		if (zone.Equals("Tropics", StringComparison.OrdinalIgnoreCase))
			return biome.Equals("Roots", StringComparison.OrdinalIgnoreCase) ? "Roots" : "Tropics";

		if (zone.Equals("Alpine", StringComparison.OrdinalIgnoreCase))
			return biome.Equals("Mesa", StringComparison.OrdinalIgnoreCase) ? "Mesa" : "Alpine";

		// Inside the Caldera zone, any biome other than Volcano is treated as Gloom.
		if (zone.Equals("Caldera", StringComparison.OrdinalIgnoreCase))
			return biome.Equals("Volcano", StringComparison.OrdinalIgnoreCase) ? "Caldera" : "Gloom";

		if (zone.Equals("TheKiln", StringComparison.OrdinalIgnoreCase))
			return biome.Equals("Volcano", StringComparison.OrdinalIgnoreCase) ? "TheKiln" : "TheCitadel";

		// Any other zone is returned as its raw name, which then meets the default case in
		// ApplyCurseLocal.
		return zone;
	}

	// === GHOST & DYNAMITE NETWORK HELPERS ===
	public static class GhostNetworkHelper
	{
		/// <summary>
		/// The master client, or a player outside a room, spawns the ghost directly. Any other
		/// client sends the position as three floats in a reliable event to the master, and the
		/// receiver must read them in x, y, z order.
		/// </summary>
		public static void RequestSpawnGhost(Vector3 spawnPos)
		{
			if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
			{
				SpawnGhost(spawnPos);
			}
			else
			{
				object[] data = new object[] { spawnPos.x, spawnPos.y, spawnPos.z };
				RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
				PhotonNetwork.RaiseEvent(LobbySecurityHandler.SpawnGhostEventCode, data, options, ExitGames.Client.Photon.SendOptions.SendReliable);
			}
		}

		/// <summary>
		/// The prefab name comes from the spawner when one exists, and a spawn failure is logged,
		/// not thrown.
		/// </summary>
		public static void SpawnGhost(Vector3 spawnPos)
		{
			try
			{
				string prefabName = "GhostBall";
				if (GhostBallSpawner.Instance != null && GhostBallSpawner.Instance.ghostBallPrefab != null)
				{
					prefabName = GhostBallSpawner.Instance.ghostBallPrefab.name;
				}

				GameObject ball = PhotonNetwork.Instantiate(prefabName, spawnPos, Quaternion.identity);
				if (ball == null) return;

				GhostBall ghost = ball.GetComponent<GhostBall>();
				if (ghost != null)
				{
					if (GhostBallSpawner.Instance != null)
					{
						if (GhostBallSpawner.Instance.maxHeightTransform != null)
							ghost.maxHeight = GhostBallSpawner.Instance.maxHeightTransform.position.y;
						if (GhostBallSpawner.Instance.chaseHeightTransform != null)
							ghost.chaseHeight = GhostBallSpawner.Instance.chaseHeightTransform.position.y;
					}
					else
					{
						// Without a spawner, the ghost chases at its spawn height and is capped 35
						// m above it.
						ghost.maxHeight = spawnPos.y + 35f;
						ghost.chaseHeight = spawnPos.y;
					}
				}
			}
			catch (Exception ex)
			{
				AbyssCurseModBase.mls?.LogError("Failed to spawn ghost: " + ex.Message);
			}
		}
	}

	public static class DynamiteNetworkHelper
	{
		/// <summary>
		/// Routing works as in the ghost helper: the master or an offline player spawns directly,
		/// and other clients send a reliable event to the master.
		/// </summary>
		public static void RequestSpawnDynamite(Vector3 spawnPos)
		{
			if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
			{
				SpawnRoomDynamite(spawnPos);
			}
			else
			{
				object[] data = new object[] { spawnPos.x, spawnPos.y, spawnPos.z };
				RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
				PhotonNetwork.RaiseEvent(LobbySecurityHandler.SpawnDynamiteEventCode, data, options, ExitGames.Client.Photon.SendOptions.SendReliable);
			}
		}

		public static void SpawnRoomDynamite(Vector3 spawnPos)
		{
			try
			{
				// The dynamite is created as a room object with a random rotation, not owned by
				// any player.
				GameObject dynGo = PhotonNetwork.InstantiateRoomObject("0_Items/Dynamite", spawnPos, UnityEngine.Random.rotation);
				if (dynGo == null) return;

				PhotonView view = dynGo.GetComponent<PhotonView>();
				if (view != null)
				{
					// The RPC clears the kinematic state on all clients. The local rigidbody is
					// then set directly so physics starts right away.
					view.RPC("SetKinematicRPC", RpcTarget.All, false, dynGo.transform.position, dynGo.transform.rotation);
				}

				Rigidbody rb = dynGo.GetComponent<Rigidbody>();
				if (rb != null)
				{
					rb.isKinematic = false;
					rb.useGravity = true;
					// The dynamite gets a sideways velocity between −1.5 and 1.5 on x and z, plus
					// a fixed 2 downward, and a spin of up to 8.
					Vector3 spawnVelocity = new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), -2.0f, UnityEngine.Random.Range(-1.5f, 1.5f));
					rb.linearVelocity = spawnVelocity;
					rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
				}

				Dynamite dynComp = dynGo.GetComponent<Dynamite>();
				// Lighting the fuse right away makes the dynamite live as it falls.
				if (dynComp != null)
					dynComp.LightFlare();
			}
			catch (Exception ex)
			{
				AbyssCurseModBase.mls?.LogError("Failed to spawn room dynamite: " + ex.Message);
			}
		}
	}
}
