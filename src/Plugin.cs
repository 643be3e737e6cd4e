/*
 * Registers the mod's settings, installs Harmony patches on the game's skip-mode, skip, cinematic,
 * credits, cutscene-input and prompt-hide methods, and then drives the hold prompt once per frame.
 * The video, credits and hold features each have a static Ready flag that is true only when every
 * game method they patch was found. A missing method therefore turns off that feature instead of
 * failing at load. The video and credits patches are only tried when all four skip-mode patches
 * succeeded. The hold patches are tried on their own, and one log line reports which features are
 * ready.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace SilksongHoldToSkip
{
	/// <summary>
	/// Hold to Skip: the ending sequences and a set of room videos show the skip prompt of the game,
	/// and a cutscene with a skip prompt skips after a hold of one key or button.
	/// </summary>
	[BepInPlugin(Guid, Name, Version)]
	public sealed class Plugin : BaseUnityPlugin
	{
		public const string Guid = "BellaRa.SilksongHoldToSkip";
		public const string Name = "Hold to Skip";
		public const string Version = "1.0.0";

		/// <summary>
		/// Harmony ID of another mod; prefixes installed here with priority 0 are ordered after
		/// that ID's patches.
		/// </summary>
		private const string QolHarmonyId = "io.github.vitaxses.qol";

		internal static Plugin Instance;
		internal static ManualLogSource Log;

		internal static ConfigEntry<bool> SkipEndingSequences;
		internal static ConfigEntry<string> SkipRoomVideos;
		internal static ConfigEntry<bool> HoldToSkip;
		internal static ConfigEntry<float> HoldSeconds;
		internal static ConfigEntry<string> PromptText;
		internal static ConfigEntry<bool> PromptInsteadOfForcedInstantSkip;

		private Harmony _harmony;

		private void Awake()
		{
			Instance = this;
			Log = Logger;

			// The entries are bound before any patch is installed, so every patch method can read
			// them from its first call.
			SkipEndingSequences = Config.Bind("Skips", "EndingSequences", true,
				"The ending sequences show the skip prompt of the game: the ending videos (Cinematic_Ending_A " +
				"to Cinematic_Ending_E), the Mr Mushroom video after ending E, and the end credits.");
			// A comma-separated list. CinematicSkip.FindRoom splits it, trims each name and
			// compares case-insensitively, and a name only counts when its scene also has an entry
			// in CinematicSkip's RoomVideos table.
			SkipRoomVideos = Config.Bind("Skips", "RoomVideos",
				"Belltown_Room_doctor, Belltown_Room_Spare, Bone_East_Umbrella, Room_Pinstress, " +
				"Room_Diving_Bell, Last_Dive",
				"The scenes whose room video shows the skip prompt of the game. Remove a name to keep that " +
				"video as it is in the game. Only the six names of the default have an effect.");

			HoldToSkip = Config.Bind("Hold", "HoldToSkip", true,
				"Each cutscene with a skip prompt skips after a hold of one key or button. With false, the " +
				"game's two presses skip it.");
			// AcceptableValueRange makes BepInEx clamp a value outside 0.3..3 that is read from
			// the config file.
			HoldSeconds = Config.Bind("Hold", "HoldSeconds", 1.0f,
				new ConfigDescription("The length of the hold, in seconds.",
					new AcceptableValueRange<float>(0.3f, 3f)));
			PromptText = Config.Bind("Hold", "PromptText", "",
				"The text of the hold prompt. Empty: \"Hold any button to skip\" in English; in each other " +
				"language, the game's word for \"Hold\" before the game's own prompt line.");

			PromptInsteadOfForcedInstantSkip = Config.Bind("Compatibility", "PromptInsteadOfForcedInstantSkip",
				true, "When another mod changes a skip mode to instant skip (QoL does, with its setting " +
				"Skip Cutscenes), the skip prompt shows in its place. An instant skip that the game itself " +
				"asks for does not change.");

			_harmony = new Harmony(Guid);

			// The non-short-circuit & makes every one of the four calls run even when an earlier
			// target is missing, and patched is true only if all four were found. Priorities order
			// the three SetSkipMode prefixes against other mods: RecordRequestedMode at 800 runs
			// before prefixes at the default 400 and so sees the mode the caller passed, while
			// KeepSkipMode at 0 runs last and sees the mode as the other prefixes left it.
			bool patched =
				Patch(typeof(InputHandler), "SetSkipMode", null, nameof(CutsceneSkip.AfterSetSkipMode),
					typeof(CutsceneSkip), Priority.Normal) &
				Patch(typeof(InputHandler), "SetSkipMode", nameof(CutsceneSkip.RecordRequestedMode), null,
					typeof(CutsceneSkip), Priority.First) &
				Patch(typeof(InputHandler), "SetSkipMode", nameof(CutsceneSkip.KeepSkipMode), null,
					typeof(CutsceneSkip), Priority.Last) &
				Patch(typeof(GameManager), nameof(GameManager.SkipCutscene), nameof(CutsceneSkip.BeforeSkipCutscene), null,
					typeof(CutsceneSkip), Priority.Normal);
			if (patched)
			{
				// Without this handler an armed scene would only be released by a later Arm call
				// for another scene.
				SceneManager.activeSceneChanged += CutsceneSkip.OnActiveSceneChanged;

				// && stops at the first missing method; patches installed before it stay in place,
				// but their code returns early while Ready is false.
				CinematicSkip.Ready =
					Patch(typeof(GameCameras), nameof(GameCameras.OnCinematicEnd), null, nameof(CinematicSkip.AfterCinematicEnd),
						typeof(CinematicSkip), Priority.Normal) &&
					Patch(typeof(CinematicPlayer), "Start", nameof(CinematicSkip.BeforeStart), null, typeof(CinematicSkip), Priority.Normal) &&
					Patch(typeof(CinematicPlayer), nameof(CinematicPlayer.TriggerStartVideo),
						nameof(CinematicSkip.BeforeTriggerStartVideo), null, typeof(CinematicSkip), Priority.Normal);
				CreditsSkip.Ready =
					Patch(typeof(CutsceneHelper), nameof(CutsceneHelper.Skip), nameof(CreditsSkip.BeforeSkip), null, typeof(CreditsSkip), Priority.Normal) &&
					Patch(typeof(CutsceneHelper), "Start", nameof(CreditsSkip.BeforeStart), null, typeof(CreditsSkip), Priority.Last);
			}

			// Installed whether or not the skip-mode patches succeeded; BeforeCutsceneInput acts
			// on any cutscene whose input handler is in SKIP_PROMPT mode.
			HoldSkip.Ready =
				Patch(typeof(InputHandler), nameof(InputHandler.CutsceneInput), nameof(HoldSkip.BeforeCutsceneInput), null, typeof(HoldSkip), Priority.Normal) &&
				Patch(typeof(UIManager), nameof(UIManager.HideCutscenePrompt), nameof(HoldSkip.BeforeHidePrompt), null, typeof(HoldSkip), Priority.Normal);
			Log.LogInfo($"[Plugin] Hold to Skip {Version}: ending and room videos {OnOff(CinematicSkip.Ready)}, " +
				$"end credits {OnOff(CreditsSkip.Ready)}, hold to skip {OnOff(HoldSkip.Ready)}.");
		}

		/// <summary>
		/// LateUpdate runs after the frame's Update calls, so LateTick can compare HoldSkip's
		/// recorded input frame with the current frame.
		/// </summary>
		private void LateUpdate()
		{
			HoldSkip.LateTick();
		}

		private static string OnOff(bool ready)
		{
			return ready ? "ready" : "OFF (a game method was not found)";
		}

		/// <summary>
		/// Patches one method and reports whether its target was found. AccessTools.Method also
		/// finds non-public methods such as Start and SetSkipMode, which are named by string. The
		/// priority applies only to the prefix, and the postfix keeps Harmony's default. A priority
		/// of exactly 0 also marks a prefix that must run after the patches of QolHarmonyId.
		/// </summary>
		private bool Patch(Type type, string method, string prefix, string postfix, Type patches, int priority = Priority.Normal)
		{
			var target = AccessTools.Method(type, method);
			if (target == null)
			{
				Log.LogWarning($"[Plugin] {type.Name}.{method} was not found. " +
					"The feature that needs it won't run.");
				return false;
			}
			var prefixMethod = prefix != null ? new HarmonyMethod(patches, prefix) { priority = priority } : null;
			if (prefixMethod != null && priority == Priority.Last)
			{
				prefixMethod.after = new[] { QolHarmonyId };
			}
			_harmony.Patch(target,
				prefix: prefixMethod,
				postfix: postfix != null ? new HarmonyMethod(patches, postfix) : null);
			return true;
		}
	}
}
