/*
 * One test a job of the plug-in (J1 to J7 of shared/JOBS.md), each through the plug-in as the host
 * loads it and the stand-in game's own scene objects, frame loop and input.
 */
using GlobalEnums;
using OtherMod;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Xunit;

namespace SilksongHoldToSkip.Tests
{
	/// <summary>
	/// Run, Key, Video, Prompt, Bar, Plugin, Game and the logs come from HostTest, and time moves
	/// only through Run and Key, so each duration asserted below is the sum of those calls.
	/// </summary>
	public class JobTests : HostTest
	{
		[Fact]
		public void Load_BindsTheFileAndReportsEachFeatureReady()
		{
			// The value keeps its spaces and an entry that names no room, so the setting must be
			// bound exactly as written.
			Assert.Equal("Room_Pinstress ,  LAST_DIVE , Not_A_Room", Plugin.SkipRoomVideos.Value);
			Assert.Equal(0.3f, Plugin.HoldSeconds.Value);
			Assert.True(Plugin.SkipEndingSequences.Value);
			Assert.Contains("[Info   :Hold to Skip] [Plugin] Hold to Skip 1.0.0: ending and room videos ready, " +
				"end credits ready, hold to skip ready.", LoadLog);
		}

		[Fact]
		public void EndingVideo_ShowsThePromptAndAHoldSkipsIt()
		{
			var video = Video("Cinematic_Ending_A", CinematicPlayer.VideoType.ENDING);
			video.nextScene = "Credits";
			Run(0.1f);
			// After 0.1 s the NOT_SKIPPABLE the video starts with has become SKIP_PROMPT, which
			// the log check below confirms.
			Assert.Equal(SkipPromptMode.SKIP_PROMPT, Game.inputHandler.SkipMode);

			Input.SetKey(KeyCode.Space, true);
			// Thirty frames of 1/60 s make a 0.5 s cap: with a 0.3 s hold the skip should land
			// near frame 18, and the cap stops the loop if it never does.
			for (int i = 0; i < 30 && !video.Skipped; i++)
			{
				Run(1f / 60f);
			}
			// The game's instant hide at the skip is dropped: the full bar stays for 0.3 s.
			Assert.True(video.Skipped);
			Assert.True(Prompt.gameObject.activeSelf);
			Assert.Equal(1f, Bar.fillAmount);
			// 0.25 s after the skip is still under the 0.3 s the full bar stays, and 0.35 s is
			// past it.
			Run(0.25f);
			Assert.True(Prompt.gameObject.activeSelf);
			Run(0.1f);
			Assert.False(Prompt.gameObject.activeSelf);
			Assert.Equal(SkipPromptMode.NOT_SKIPPABLE, Game.inputHandler.SkipMode);

			string log = TakeLog();
			// Each (.|\n)* spans line breaks, so the four entries must appear in this order with
			// anything between them.
			Assert.Matches("Cinematic_Ending_A: CinematicPlayer 'video' \\(ENDING\\) changed from NOT_SKIPPABLE to SKIP_PROMPT" +
				"(.|\n)*Skip offered in Cinematic_Ending_A(.|\n)*Skip used in Cinematic_Ending_A" +
				"(.|\n)*Left Cinematic_Ending_A \\(skip used\\)\\. Next scene: Credits\\.", log);
		}

		[Fact]
		public void LastDiveRoomVideo_SkipFadesTheSceneSoundsAndEndsTheAudioWait()
		{
			// The scene is written Last_Dive while the setting holds LAST_DIVE, and a room video
			// counts only when the setting lists it, so the match must ignore case.
			var video = Video("Last_Dive", CinematicPlayer.VideoType.ROOM);
			var own = video.gameObject.AddComponent<AudioSource>();
			var music = new GameObject("music").AddComponent<AudioSource>();
			own.Play();
			music.Play();
			// Music starts at 0.8 rather than 1, so a fade to 0 can be told apart from the video's
			// own source.
			music.volume = 0.8f;
			// End Time starts at -1, so any positive value afterwards means the skip ended the
			// wait.
			var endTime = new HutongGames.PlayMaker.FsmFloat { Name = "End Time", Value = -1f };
			var fsm = new GameObject("Dive Control").AddComponent<PlayMakerFSM>();
			fsm.FsmName = "Dive";
			fsm.FsmVariables.FloatVariables = new[] { endTime };
			Run(0.1f);

			// A 0.4 s hold passes the 0.3 s threshold, and the 0.3 s run after it lets the fade
			// finish.
			Key(KeyCode.Space, 0.4f);
			Run(0.3f);

			Assert.True(video.Skipped);
			Assert.Equal(0f, music.volume);
			// Only the other scene sounds fade: the video's own source keeps full volume.
			Assert.Equal(1f, own.volume);
			Assert.True(endTime.Value > 0f);
			Assert.Contains("Last_Dive: FSM 'Dive' on 'Dive Control' ends its wait for the audio.", TakeLog());
		}

		[Fact]
		public void EndCredits_ShowThePromptAndAHoldSkipStopsThem()
		{
			SceneManager.LoadScene("End_Credits");
			var go = new GameObject("credits");
			var helper = go.AddComponent<CutsceneHelper>();
			helper.nextSceneType = CutsceneHelper.NextScene.CINE_END;
			// The skip lock is set, yet the prompt is still expected to be offered.
			helper.startSkipLocked = true;
			var credits = go.AddComponent<CreditsHelper>();
			GameCameras.SilentInstance.cameraController.IsBloomForced = true;
			Run(0.1f);
			Assert.Equal(SkipPromptMode.SKIP_PROMPT, Game.inputHandler.SkipMode);
			Assert.Equal("Credits", AudioMixerSnapshot.Active.name);

			Key(KeyCode.Space, 0.4f);
			// Rolled is read right after the skip, so if it is unchanged 0.1 s later, the credits
			// stopped scrolling.
			float rolled = credits.rolled;
			Run(0.1f);

			Assert.Equal(rolled, credits.rolled);
			Assert.False(GameCameras.SilentInstance.cameraController.IsBloomForced);
			Assert.Equal("Silent", AudioMixerSnapshot.Active.name);
			Run(0.5f);
			Assert.Equal("CINE_END", SceneManager.GetActiveScene().name);
			Assert.Contains("Left End_Credits (skip used). Next scene: CINE_END.", TakeLog());
		}

		[Fact]
		public void Hold_AReleaseDrainsAndHides_AndWithoutHoldTwoPressesSkip()
		{
			var video = Video("Room_Pinstress", CinematicPlayer.VideoType.ROOM);
			Run(0.1f);
			// Releasing at 0.15 s is half the hold, so nothing is skipped.
			Key(KeyCode.Space, 0.15f);
			Run(1f / 60f);
			float released = Bar.fillAmount;
			Run(0.1f);
			// In 0.1 s the bar must fall by at least 0.25.
			Assert.InRange(Bar.fillAmount, 0f, released - 0.25f);
			// From the release the prompt shows for about 2.92 s (1/60 + 0.1 + 2.8) and is gone by
			// about 3.12 s.
			Run(2.8f);
			Assert.True(Prompt.gameObject.activeSelf);
			Run(0.2f);
			Assert.False(Prompt.gameObject.activeSelf);
			Assert.False(video.Skipped);

			// With hold turned off, a 1 s press counts as one press and only a second press skips.
			Plugin.HoldToSkip.Value = false;
			Key(KeyCode.Space, 1f);
			Assert.Equal("Press any button to skip", Prompt.text.text);
			Assert.False(video.Skipped);
			Key(KeyCode.Space, 1f / 60f);
			Assert.True(video.Skipped);
		}

		[Fact]
		public void HoldPrompt_TextAndBar()
		{
			Video("Cinematic_Ending_C", CinematicPlayer.VideoType.ENDING);
			Run(0.1f);
			Input.SetKey(KeyCode.Space, true);
			Run(0.1f);
			// 0.1 s of a 0.3 s hold is about 0.33, and the range allows for frame timing.
			Assert.InRange(Bar.fillAmount, 0.25f, 0.4f);
			Input.SetKey(KeyCode.Space, false);
			Run(1f / 60f);
			Assert.Equal("Hold any button to skip", Prompt.text.text);

			Plugin.PromptText.Value = "Keep it down";
			Key(KeyCode.Space, 1f / 60f);
			Run(1f / 60f);
			Assert.Equal("Keep it down", Prompt.text.text);

			Plugin.PromptText.Value = "";
			Language.SwitchLanguage(LanguageCode.DE);
			Key(KeyCode.Space, 1f / 60f);
			Assert.Equal("Halten zum Überspringen", Prompt.text.text);
		}

		[Fact]
		public void ForcedInstantSkip_ShowsThePromptOncePerScene_ButNotOverTheGameOrThePlugin()
		{
			// The patch is removed in finally, so a failed assert can't leave it on for later
			// tests.
			var qol = ForceInstantSkip.Install();
			try
			{
				Video("Tut_Intro", CinematicPlayer.VideoType.OPENING, SkipPromptMode.SKIP_PROMPT);
				Run(0.1f);
				Game.inputHandler.SetSkipMode(SkipPromptMode.SKIP_PROMPT);
				Assert.Equal(SkipPromptMode.SKIP_PROMPT, Game.inputHandler.SkipMode);
				// SKIP_PROMPT is set twice, when the video starts and just above, but the message
				// must appear only once for the scene.
				Assert.Single(System.Text.RegularExpressions.Regex.Matches(TakeLog(),
					"Tut_Intro: another mod changed SKIP_PROMPT to SKIP_INSTANT. The skip prompt shows in its place."));

				// This video asks for SKIP_INSTANT itself, and that choice stays.
				Video("Tut_Outro", CinematicPlayer.VideoType.OPENING, SkipPromptMode.SKIP_INSTANT);
				Run(0.1f);
				Assert.Equal(SkipPromptMode.SKIP_INSTANT, Game.inputHandler.SkipMode);

				// While the plug-in's video runs, the game's mode wins even with the setting off.
				Plugin.PromptInsteadOfForcedInstantSkip.Value = false;
				Video("Cinematic_Ending_D", CinematicPlayer.VideoType.ENDING);
				Run(0.1f);
				Assert.Equal(SkipPromptMode.SKIP_PROMPT, Game.inputHandler.SkipMode);
			}
			finally
			{
				qol.UnpatchAll(ForceInstantSkip.HarmonyId);
			}
		}
	}
}
