/*
 * Turns an unskippable CinematicPlayer into one with the skip prompt before its Start runs. This
 * happens for ending, epilogue and Mr Mushroom videos when ending sequences are on, and for room
 * videos listed both in RoomVideos and in the config. The chosen player is then tracked: it is
 * live from Start when it plays instantly, and otherwise from TriggerStartVideo. When the
 * cinematic ends, the prompt is withdrawn and CutsceneSkip is told the video ended. For a room
 * video whose scene waits for its audio, a used skip fades the scene's sounds and then ends that
 * wait through a PlayMaker FSM variable.
 */
using System;
using System.Collections;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilksongHoldToSkip
{
	/// <summary>
	/// The ending videos, the Mr Mushroom video and the room videos: a CinematicPlayer that cannot be
	/// skipped is changed to the skip prompt.
	/// </summary>
	internal static class CinematicSkip
	{
		internal static bool Ready;

		private const string MrMushroomScene = "Cinematic_MrMushroom";

		private static bool _live;
		private static CinematicPlayer _player;
		private static RoomVideo _room;

		/// <summary>A video of this mod that is playing.</summary>
		internal static bool Live => _live && _player != null;

		internal static void BeforeStart(CinematicPlayer __instance)
		{
			// Players that already have another skip mode are left alone, so the game's own
			// skippable videos are never tracked.
			if (!Ready || __instance == null || __instance.skipMode != SkipPromptMode.NOT_SKIPPABLE)
			{
				return;
			}

			string scene = __instance.gameObject.scene.name;
			RoomVideo room = null;
			bool skipVideo;
			// Ending and epilogue videos follow SkipEndingSequences without consulting the room
			// list; the Mr Mushroom video is matched by its scene name instead of by its type.
			if (__instance.videoType == CinematicPlayer.VideoType.ENDING ||
				__instance.videoType == CinematicPlayer.VideoType.EPILOGUE ||
				scene == MrMushroomScene)
			{
				skipVideo = Plugin.SkipEndingSequences.Value;
			}
			else
			{
				room = __instance.videoType == CinematicPlayer.VideoType.ROOM ? FindRoom(scene) : null;
				skipVideo = room != null;
			}
			if (!skipVideo)
			{
				return;
			}

			__instance.skipMode = SkipPromptMode.SKIP_PROMPT;
			_player = __instance;
			_room = room;
			// A player started by a trigger is not live until BeforeTriggerStartVideo, so Running
			// does not count it before the video plays.
			_live = __instance.playTrigger == CinematicPlayer.MovieTrigger.INSTANTLY;
			CutsceneSkip.Arm(scene, $"CinematicPlayer '{__instance.name}' ({__instance.videoType})",
				SkipPromptMode.NOT_SKIPPABLE);
		}

		/// <summary>
		/// Both checks must pass: the scene needs an entry in RoomVideos and must appear in the
		/// config list. Example: with the config set to "Room_Pinstress , last_dive", scene
		/// Last_Dive matches the second name after Trim and the case-insensitive compare, and the
		/// method returns the entry with its "End Time" variable. A listed name without an entry
		/// returns null at the first check.
		/// </summary>
		private static RoomVideo FindRoom(string scene)
		{
			var room = Array.Find(RoomVideos, r => string.Equals(r.Scene, scene, StringComparison.OrdinalIgnoreCase));
			if (room == null)
			{
				return null;
			}
			// The config lists the scenes that are offered; the entry in RoomVideos carries how that video ends.
			foreach (string name in Plugin.SkipRoomVideos.Value.Split(','))
			{
				if (string.Equals(name.Trim(), scene, StringComparison.OrdinalIgnoreCase))
				{
					return room;
				}
			}
			return null;
		}

		internal static void BeforeTriggerStartVideo(CinematicPlayer __instance)
		{
			// Only the player armed in BeforeStart becomes live; triggers of other players are
			// ignored.
			if (__instance == null || __instance != _player)
			{
				return;
			}
			_live = true;
		}

		/// <summary>
		/// At the skip of a room video that waits for its audio, the sounds of the scene fade out.
		/// </summary>
		internal static void OnSkipUsed()
		{
			// The fade only runs for a live room video with an EndTimeVariable, which in
			// RoomVideos is Last_Dive. It is started on the plugin's MonoBehaviour, not on the
			// video's object.
			if (!Live || _room == null || _room.EndTimeVariable == null)
			{
				return;
			}
			Plugin.Instance.StartCoroutine(FadeSceneAudio(_player));
		}

		/// <summary>
		/// Ends the wait of a room video for its audio after a skip: the named float variable of an FSM
		/// in the scene is set to the current time.
		/// </summary>
		private static void EndAudioWait(Scene scene, string variable)
		{
			// FsmList covers the FSMs of all loaded scenes, so the scene check keeps out FSMs of
			// other scenes. Only the first matching variable is set, and the method then returns.
			foreach (var fsm in PlayMakerFSM.FsmList)
			{
				if (fsm == null || fsm.gameObject.scene != scene)
				{
					continue;
				}
				foreach (var value in fsm.FsmVariables.FloatVariables)
				{
					if (value.Name != variable)
					{
						continue;
					}
					value.Value = Time.time;
					Plugin.Log.LogInfo($"[CinematicSkip] {scene.name}: FSM '{fsm.FsmName}' on " +
						$"'{fsm.gameObject.name}' ends its wait for the audio.");
					return;
				}
			}
			Plugin.Log.LogWarning($"[CinematicSkip] {scene.name}: no FSM has the variable '{variable}'. " +
				"The scene waits for the end of its audio.");
		}

		internal static void AfterCinematicEnd()
		{
			if (!Live)
			{
				return;
			}
			CinematicPlayer player = _player;
			bool skip = CutsceneSkip.Used;

			var gm = GameManager.UnsafeInstance;
			// The prompt is only withdrawn when it was offered. This SetSkipMode call passes
			// through this mod's own prefixes while _live is still true, so KeepSkipMode holds
			// NOT_SKIPPABLE even if another mod changes it; _live is cleared only afterwards.
			if (gm != null && gm.inputHandler != null && CutsceneSkip.Offered)
			{
				InputHandler input = gm.inputHandler;
				bool acceptingInput = input.acceptingInput;

				input.SetSkipMode(SkipPromptMode.NOT_SKIPPABLE);
				// For room videos, acceptingInput is put back to its value from before the
				// SetSkipMode call, so withdrawing the prompt leaves the handler's input state as
				// it was.
				if (player.videoType == CinematicPlayer.VideoType.ROOM)
				{
					input.acceptingInput = acceptingInput;
				}
			}

			_live = false;
			CutsceneSkip.VideoEnded();

			// The audio wait is only ended after a used skip; a video watched to its end leaves
			// the scene's own wait untouched.
			if (skip && _room != null && _room.EndTimeVariable != null)
			{
				EndAudioWait(player.gameObject.scene, _room.EndTimeVariable);
			}
		}

		/// <summary>
		/// Fades out the playing sounds of the scene, except those on the video's own object, over
		/// SkipFadeSeconds.
		/// </summary>
		private static IEnumerator FadeSceneAudio(CinematicPlayer player)
		{
			// The set of sources is taken once, at the start: sounds that start later are not
			// faded, and sources on the video's own object keep their volume.
			Scene scene = player.gameObject.scene;
			GameObject own = player.gameObject;
			AudioSource[] all = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
			AudioSource[] sources = Array.FindAll(all,
				s => s.isPlaying && s.gameObject.scene == scene && s.gameObject != own);
			float[] volumes = Array.ConvertAll(sources, s => s.volume);
			// A linear fade on unscaled time, so it also runs with timeScale 0. Example: 0.15 s
			// into the 0.3 s fade, a source that started at volume 0.8 plays at 0.8 × (1 − 0.5) =
			// 0.4. The Unity null check skips sources destroyed during the fade.
			for (float elapsed = 0f; elapsed < SkipFadeSeconds; elapsed += Time.unscaledDeltaTime)
			{
				for (int i = 0; i < sources.Length; i++)
				{
					if (sources[i] != null)
					{
						sources[i].volume = volumes[i] * (1f - elapsed / SkipFadeSeconds);
					}
				}
				yield return null;
			}
			// The loop stops before the factor reaches zero, so this last pass sets each remaining
			// source to 0.
			for (int i = 0; i < sources.Length; i++)
			{
				if (sources[i] != null)
				{
					sources[i].volume = 0f;
				}
			}
		}

		private const float SkipFadeSeconds = 0.3f;

		/// <summary>The room videos that can show the skip prompt, and the FSM variable that waits for their audio.</summary>
		private static readonly RoomVideo[] RoomVideos =
		{
			new RoomVideo { Scene = "Belltown_Room_doctor" },
			new RoomVideo { Scene = "Belltown_Room_Spare" },
			new RoomVideo { Scene = "Bone_East_Umbrella" },
			new RoomVideo { Scene = "Room_Pinstress" },
			new RoomVideo { Scene = "Room_Diving_Bell" },
			new RoomVideo { Scene = "Last_Dive", EndTimeVariable = "End Time" },
		};

		private sealed class RoomVideo
		{
			internal string Scene;
			internal string EndTimeVariable;
		}
	}
}
