/*
 * Tracks the single cutscene this mod last changed to the skip prompt and logs each stage. A
 * cutscene is armed by Arm, offered at the first SKIP_PROMPT mode set while it runs, used at the
 * first SkipCutscene after that, and released when its scene is left. It also guards
 * InputHandler.SetSkipMode: an early prefix records the mode the caller passed, and a last prefix
 * undoes changes that other mods made in between. CinematicSkip and CreditsSkip call Arm and read
 * Used and Offered, and the scene-change handler and Arm's own scene check end the tracking.
 */
using GlobalEnums;
using UnityEngine.SceneManagement;

namespace SilksongHoldToSkip
{
	/// <summary>
	/// The cutscenes that this mod changes to the skip prompt: the scene they run in, whether the skip
	/// was offered and used, the skip mode that is kept while they run, and the logging.
	/// </summary>
	internal static class CutsceneSkip
	{
		/// <summary>
		/// Set at most once per armed cutscene, by BeforeSkipCutscene; CinematicSkip and
		/// CreditsSkip read it to tell a skip from a normal end.
		/// </summary>
		internal static bool Used { get; private set; }

		/// <summary>
		/// The scene of the cutscene that was changed to the skip prompt. Cleared when the scene is left.
		/// </summary>
		private static string _armedScene;
		private static bool _offered;

		/// <summary>True while the skip prompt can be shown in the current scene.</summary>
		internal static bool Offered => _offered;

		/// <summary>
		/// Unlike _offered, this survives VideoEnded, so Leave can still report a video that was
		/// offered and then watched to its end.
		/// </summary>
		private static bool _everOffered;
		/// <summary>
		/// Written by the priority-800 prefix and read by the priority-0 prefix during the same
		/// SetSkipMode call.
		/// </summary>
		private static SkipPromptMode _requested;

		/// <summary>A video or the credits of this mod is running.</summary>
		private static bool Running => CinematicSkip.Live || CreditsSkip.IsAlive;

		internal static void Arm(string scene, string what, SkipPromptMode was)
		{
			if (_armedScene != null && _armedScene != scene)
			{
				// A cutscene that changed the scene has ended.
				Leave(scene);
			}
			_armedScene = scene;
			_offered = false;
			_everOffered = false;
			Used = false;
			Plugin.Log.LogInfo($"[CutsceneSkip] {scene}: {what} changed from {was} to SKIP_PROMPT.");
		}

		/// <summary>
		/// The mode of the current call, before another mod changes it.
		/// </summary>
		internal static void RecordRequestedMode(SkipPromptMode newMode)
		{
			_requested = newMode;
		}

		/// <summary>
		/// Keeps the skip mode that the game asked for while a cutscene of this mod runs, and shows the
		/// skip prompt in place of an instant skip that another mod forces.
		/// </summary>
		internal static void KeepSkipMode(ref SkipPromptMode newMode)
		{
			// A difference means that a prefix between the two priorities changed the mode. While
			// a video or the credits of this mod run, the caller's mode wins outright. Otherwise
			// only a forced SKIP_INSTANT is turned into the prompt.
			if (newMode != _requested)
			{
				if (Running)
				{
					newMode = _requested;
				}
				else if (Plugin.PromptInsteadOfForcedInstantSkip.Value &&
					newMode == SkipPromptMode.SKIP_INSTANT)
				{
					newMode = SkipPromptMode.SKIP_PROMPT;
					string scene = SceneManager.GetActiveScene().name;
					// The first forced change in a scene is logged, and later ones in that same
					// scene are not.
					if (scene != _promptScene)
					{
						_promptScene = scene;
						Plugin.Log.LogInfo($"[CutsceneSkip] {scene}: another mod changed {_requested} to " +
							"SKIP_INSTANT. The skip prompt shows in its place.");
					}
				}
			}
			// This also applies to an instant skip that the caller itself asked for, but only
			// while the tracked credits helper is in the active scene.
			if (newMode == SkipPromptMode.SKIP_INSTANT && CreditsSkip.IsArmed)
			{
				newMode = SkipPromptMode.SKIP_PROMPT;
			}
		}

		private static string _promptScene;

		internal static void AfterSetSkipMode(SkipPromptMode newMode)
		{
			// Only the first SKIP_PROMPT set after Arm or after VideoEnded counts, and only while
			// this mod's video or credits run.
			if (_armedScene == null || _offered || !Running || newMode != SkipPromptMode.SKIP_PROMPT)
			{
				return;
			}
			_offered = true;
			_everOffered = true;
			Plugin.Log.LogInfo($"[CutsceneSkip] Skip offered in {_armedScene} (game state {GameStateName()}).");
		}

		internal static void BeforeSkipCutscene()
		{
			// A SkipCutscene before the prompt was offered, or a second call after the skip was
			// used, is not counted.
			if (_armedScene == null || !_offered || Used)
			{
				return;
			}
			Used = true;
			Plugin.Log.LogInfo($"[CutsceneSkip] Skip used in {_armedScene} (game state {GameStateName()}).");
			CinematicSkip.OnSkipUsed();
		}

		/// <summary>
		/// The video has ended: the skip is no longer offered.
		/// </summary>
		internal static void VideoEnded()
		{
			_offered = false;
		}

		internal static void OnActiveSceneChanged(Scene previous, Scene next)
		{
			if (_armedScene == null || next.name == _armedScene)
			{
				return;
			}
			Leave(next.name);
		}

		private static void Leave(string nextScene)
		{
			// Used is checked first, so a skipped cutscene logs "skip used" even though it was
			// also offered.
			string how = Used ? "skip used" :
				_everOffered ? "watched in full" : "not played";
			Plugin.Log.LogInfo($"[CutsceneSkip] Left {_armedScene} ({how}). Next scene: {nextScene}.");
			_armedScene = null;
			_offered = false;
			_everOffered = false;
			Used = false;
		}

		private static string GameStateName()
		{
			var gm = GameManager.UnsafeInstance;
			return gm != null ? gm.GameState.ToString() : "no GameManager";
		}
	}
}
