/*
 * Gives the end credits the skip prompt. Before a CutsceneHelper whose next scene is CINE_END
 * starts, its skip mode is set to SKIP_PROMPT, its start lock is lifted and it is armed in
 * CutsceneSkip. When that helper's Skip runs after a skip used through the prompt, the credits'
 * coroutines stop, forced bloom is turned off and the music fades to the credits' silent snapshot.
 * This happens once per helper.
 */
using System.Reflection;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace SilksongHoldToSkip
{
	/// <summary>
	/// The end credits: a CutsceneHelper without the skip prompt whose next scene is CINE_END.
	/// </summary>
	internal static class CreditsSkip
	{
		internal static bool Ready;

		private const float SkipFadeSeconds = 0.5f;

		private static CutsceneHelper _helper;
		private static bool _endDone;

		/// <summary>A CutsceneHelper of this mod that still exists.</summary>
		internal static bool IsAlive => _helper != null;

		/// <summary>
		/// A CutsceneHelper of this mod that is in the active scene.
		/// </summary>
		internal static bool IsArmed => _helper != null && _helper.gameObject.scene == SceneManager.GetActiveScene();

		internal static void BeforeStart(CutsceneHelper __instance)
		{
			// This prefix is registered with priority 0, so it runs after the Start prefixes of
			// QolHarmonyId. A helper that already has the prompt, or whose next scene is not
			// CINE_END, is not tracked.
			if (!Ready || __instance == null || !Plugin.SkipEndingSequences.Value)
			{
				return;
			}
			if (__instance.skipMode == SkipPromptMode.SKIP_PROMPT ||
				__instance.nextSceneType != CutsceneHelper.NextScene.CINE_END)
			{
				return;
			}

			SkipPromptMode was = __instance.skipMode;
			__instance.skipMode = SkipPromptMode.SKIP_PROMPT;
			__instance.startSkipLocked = false;
			_helper = __instance;
			_endDone = false;
			CutsceneSkip.Arm(__instance.gameObject.scene.name,
				$"CutsceneHelper '{__instance.name}'", was);
		}

		/// <summary>
		/// After a used skip, stops the coroutines of the credits, turns off the forced bloom, and fades
		/// the music to the silent snapshot of the credits.
		/// </summary>
		internal static void BeforeSkip(CutsceneHelper __instance)
		{
			// _endDone makes this run once per helper. It is set before the search, so a missing
			// CreditsHelper is not searched for again on a later Skip call.
			if (__instance == null || __instance != _helper || !CutsceneSkip.Used || _endDone)
			{
				return;
			}
			_endDone = true;

			var credits = Object.FindAnyObjectByType<CreditsHelper>();
			if (credits == null)
			{
				return;
			}
			credits.StopAllCoroutines();

			var gameCams = GameCameras.SilentInstance;
			if (gameCams != null && gameCams.cameraController != null)
			{
				gameCams.cameraController.IsBloomForced = false;
			}

			if (SilentSnapshotField == null)
			{
				Plugin.Log.LogWarning("[CreditsSkip] CreditsHelper.silentSnapshot was not found. " +
					"The music does not fade at the skip.");
				return;
			}
			var snapshot = SilentSnapshotField.GetValue(credits) as AudioMixerSnapshot;
			if (snapshot != null)
			{
				snapshot.TransitionTo(SkipFadeSeconds);
			}
		}

		/// <summary>
		/// The snapshot is a non-public field, so it is read by reflection. The field info is null
		/// when the field does not exist, and BeforeSkip then logs a warning.
		/// </summary>
		private static readonly FieldInfo SilentSnapshotField = AccessTools.Field(typeof(CreditsHelper), "silentSnapshot");
	}
}
