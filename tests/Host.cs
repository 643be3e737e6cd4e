/*
 * The host's part for the tests, as BepInEx and the game do it: the game's manager, then the
 * plug-in on a GameObject with a .cfg file written here, once for the whole test process (its
 * Harmony patches and static state stay). Each test starts in a new scene with the settings of the
 * file, after the last test's prompt has timed out.
 */
using System;
using System.IO;
using System.Linq;
using GlobalEnums;
using SilksongHoldToSkip;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SilksongHoldToSkip.Tests
{
	public abstract class HostTest
	{
		internal static readonly string LoadLog;
		internal static readonly GameManager Game;
		private static readonly StringWriter Out = new StringWriter();

		static HostTest()
		{
			Directory.CreateDirectory("BepInEx/config");
			File.WriteAllText("BepInEx/config/" + Plugin.Guid + ".cfg",
				"[Skips]\n# trimmed, any case, and a name with no room video\n" +
				"RoomVideos =  Room_Pinstress ,  LAST_DIVE , Not_A_Room\n\n[Hold]\nHoldSeconds = 0.1\n");
			Console.SetOut(Out);
			Game = new GameObject("_GameManager").AddComponent<GameManager>();
			var manager = new GameObject("BepInEx_Manager");
			UnityEngine.Object.DontDestroyOnLoad(manager);
			manager.AddComponent<Plugin>();
			LoadLog = TakeLog();
		}

		protected HostTest()
		{
			Input.SetKey(KeyCode.Space, false);
			Pad("A").SetPressed(false);
			Plugin.HoldToSkip.Value = true;
			Plugin.PromptText.Value = "";
			Plugin.PromptInsteadOfForcedInstantSkip.Value = true;
			Language.SwitchLanguage(LanguageCode.EN);
			SceneManager.LoadScene("Test_Start");
			Run(3.5f);
			TakeLog();
		}

		/// <summary>The plug-in's log since the last call.</summary>
		internal static string TakeLog()
		{
			string log = Out.ToString();
			Out.GetStringBuilder().Clear();
			return log;
		}

		/// <summary>Frames at 60 fps.</summary>
		internal static void Run(float seconds)
		{
			for (int i = 0; i < Math.Round(seconds * 60f); i++)
			{
				Engine.Step(1f / 60f);
			}
		}

		internal static void Key(KeyCode key, float seconds)
		{
			Input.SetKey(key, true);
			Run(seconds);
			Input.SetKey(key, false);
		}

		internal static InControl.InputControl Pad(string button) =>
			Game.inputHandler.gameController.Controls.First(c => c.Handle == button);

		/// <summary>Loads the scene with one video in it; its Start runs in the next frame.</summary>
		internal static CinematicPlayer Video(string scene, CinematicPlayer.VideoType type,
			SkipPromptMode mode = SkipPromptMode.NOT_SKIPPABLE,
			CinematicPlayer.MovieTrigger trigger = CinematicPlayer.MovieTrigger.INSTANTLY)
		{
			SceneManager.LoadScene(scene);
			var player = new GameObject("video").AddComponent<CinematicPlayer>();
			player.videoType = type;
			player.skipMode = mode;
			player.playTrigger = trigger;
			player.length = 30f;
			return player;
		}

		internal static CinematicSkipPopup Prompt => Game.ui.cinematicSkipPopup;
		internal static UnityEngine.UI.Image Bar => Prompt.GetComponent<UnityEngine.UI.Image>();
	}
}
