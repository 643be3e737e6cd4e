/*
 * The rules that the jobs rest on and that the job tests don't take: which room videos count, when a
 * trigger video is live, how a left cutscene is told, and how a hold is captured and resumed.
 */
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SilksongHoldToSkip.Tests
{
	public class RuleTests : HostTest
	{
		[Theory]
		[InlineData("Belltown_Room_Spare")] // in the table, not in the file
		[InlineData("Not_A_Room")] // in the file, not in the table
		public void RoomVideo_CountsOnlyInTheTableAndTheFile(string scene)
		{
			var video = Video(scene, CinematicPlayer.VideoType.ROOM);
			Run(0.1f);
			Assert.Equal(SkipPromptMode.NOT_SKIPPABLE, video.skipMode);
			Assert.DoesNotContain("changed from", TakeLog());
		}

		[Fact]
		public void TriggerVideo_IsLiveFromItsTrigger_AndLeavingTellsHowItEnded()
		{
			Video("Cinematic_Ending_B", CinematicPlayer.VideoType.ENDING, trigger: CinematicPlayer.MovieTrigger.MANUAL_TRIGGER);
			Run(0.1f);
			Game.inputHandler.SetSkipMode(SkipPromptMode.SKIP_PROMPT);
			SceneManager.LoadScene("Next");
			Assert.Contains("Left Cinematic_Ending_B (not played). Next scene: Next.", TakeLog());

			var video = Video("Cinematic_Ending_E", CinematicPlayer.VideoType.ENDING, trigger: CinematicPlayer.MovieTrigger.MANUAL_TRIGGER);
			video.length = 1f;
			Run(0.1f);
			video.TriggerStartVideo();
			Run(1.1f);
			Assert.Equal(SkipPromptMode.NOT_SKIPPABLE, Game.inputHandler.SkipMode);
			SceneManager.LoadScene("Next");
			Assert.Contains("Left Cinematic_Ending_E (watched in full). Next scene: Next.", TakeLog());
		}

		[Fact]
		public void Hold_TakesAControllerButtonBeforeAKey_AndANewPressResumesTheDrainedBar()
		{
			var video = Video("Cinematic_MrMushroom", CinematicPlayer.VideoType.OPENING);
			Run(0.1f);
			Pad("A").SetPressed(true);
			Key(KeyCode.Space, 1f / 60f);
			Run(0.3f);
			Pad("A").SetPressed(false);
			Assert.True(video.Skipped);

			video = Video("Cinematic_Ending_A", CinematicPlayer.VideoType.ENDING);
			Run(0.5f); // the last prompt's Confirm ends first
			Key(KeyCode.Space, 0.2f);
			Run(2f / 60f);
			Assert.False(video.Skipped);
			Key(KeyCode.Space, 0.2f);
			Assert.True(video.Skipped);
		}
	}
}
