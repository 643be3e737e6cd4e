/*
 * The host's part, to run each job of the plug-in by hand on the stand-ins: the game's manager, the
 * plug-in loaded as BepInEx loads it (its .cfg file from BepInEx/config/ under the working folder),
 * one scene with one cutscene, and 60 frames a second with the input given as steps. At the end the
 * run leaves the scene for the menu, as a player would.
 *
 *   dotnet run --project example -- [--qol] [--lang EN|DE] [--trigger SECONDS] [--skippable] SCENE CUTSCENE STEP...
 *   CUTSCENE: ENDING, EPILOGUE, ROOM or OPENING (a CinematicPlayer, unskippable unless --skippable
 *   gives it the game's prompt), or credits
 *   STEP: press KEY SECONDS or hold KEY SECONDS (the key down), pad BUTTON SECONDS, wait SECONDS
 */
using System;
using System.Globalization;
using System.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using OtherMod;
using SilksongHoldToSkip;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

var arguments = args.ToList();
bool qol = arguments.Remove("--qol");
bool skippable = arguments.Remove("--skippable");
string language = Option("--lang") ?? "EN";
string trigger = Option("--trigger");
if (arguments.Count < 2)
{
	Console.WriteLine("usage: [--qol] [--lang EN|DE] [--trigger SECONDS] [--skippable] SCENE ENDING|EPILOGUE|ROOM|OPENING|credits " +
		"[press|hold KEY SECONDS | pad BUTTON SECONDS | wait SECONDS]...");
	return 1;
}

// The other mod loads first, then BepInEx's chainloader adds the plug-in to a kept GameObject.
if (qol)
{
	ForceInstantSkip.Install();
}
Language.SwitchLanguage(Enum.Parse<LanguageCode>(language, true));
var game = new GameObject("_GameManager").AddComponent<GameManager>();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

string scene = arguments[0];
SceneManager.LoadScene(scene);
CinematicPlayer video = null;
CutsceneHelper helper = null;
CreditsHelper credits = null;
AudioSource[] sounds = Array.Empty<AudioSource>();
FsmFloat endTime = null;
if (arguments[1].Equals("credits", StringComparison.OrdinalIgnoreCase))
{
	var go = new GameObject("credits");
	helper = go.AddComponent<CutsceneHelper>();
	helper.nextSceneType = CutsceneHelper.NextScene.CINE_END;
	helper.startSkipLocked = true;
	credits = go.AddComponent<CreditsHelper>();
	GameCameras.SilentInstance.cameraController.IsBloomForced = true;
}
else
{
	video = new GameObject("video").AddComponent<CinematicPlayer>();
	video.videoType = Enum.Parse<CinematicPlayer.VideoType>(arguments[1], true);
	video.playTrigger = trigger == null ? CinematicPlayer.MovieTrigger.INSTANTLY : CinematicPlayer.MovieTrigger.MANUAL_TRIGGER;
	video.skipMode = skippable ? SkipPromptMode.SKIP_PROMPT : SkipPromptMode.NOT_SKIPPABLE;
	video.length = 30f;
	if (scene == "Last_Dive")
	{
		// The video's own sound, a sound of the scene, and the FSM that waits for the audio.
		sounds = new[] { video.gameObject.AddComponent<AudioSource>(), new GameObject("music").AddComponent<AudioSource>() };
		Array.ForEach(sounds, s => s.Play());
		endTime = new FsmFloat { Name = "End Time", Value = -1f };
		var fsm = new GameObject("Dive Control").AddComponent<PlayMakerFSM>();
		fsm.FsmName = "Dive";
		fsm.FsmVariables.FloatVariables = new[] { endTime };
	}
}

int frame = 0;
int triggerFrame = trigger == null ? -1 : (int)Math.Round(float.Parse(trigger, CultureInfo.InvariantCulture) * 60f);
for (int i = 2; i < arguments.Count;)
{
	string step = arguments[i].ToLowerInvariant();
	string input = step == "wait" ? null : arguments[i + 1];
	i += step == "wait" ? 1 : 2;
	float seconds = float.Parse(arguments[i++], CultureInfo.InvariantCulture);
	Action<bool> set = step switch
	{
		"press" or "hold" => down => Input.SetKey(Enum.Parse<KeyCode>(input, true), down),
		"pad" => down => game.inputHandler.gameController.Controls
			.First(c => c.Handle.Equals(input, StringComparison.OrdinalIgnoreCase)).SetPressed(down),
		_ => down => { },
	};
	set(true);
	for (int end = frame + (int)Math.Round(seconds * 60f); frame < end;)
	{
		Frame();
	}
	set(false);
}

Console.WriteLine($"Cutscene skipped: {video?.Skipped ?? helper.Skipped}");
Console.WriteLine($"Forced bloom: {GameCameras.SilentInstance.cameraController.IsBloomForced}");
Console.WriteLine($"Active scene: {SceneManager.GetActiveScene().name}");
Console.WriteLine($"Sound volumes: {string.Join(", ", sounds.Select(s => $"{s.gameObject.name} {s.volume:0.##}"))}");
Console.WriteLine($"FSM End Time: {endTime?.Value.ToString("0.##", CultureInfo.InvariantCulture) ?? "-"}");
Console.WriteLine($"Active snapshot: {AudioMixerSnapshot.Active?.name ?? "-"}");
if (credits != null)
{
	float rolled = credits.rolled;
	Frame();
	Console.WriteLine($"Credits still rolling: {credits.rolled != rolled}");
}
if (SceneManager.GetActiveScene().name == scene)
{
	SceneManager.LoadScene("Menu_Title");
}
return 0;

// One frame at 60 fps; the prompt's text and bar every 0.1 s while it shows.
void Frame()
{
	Engine.Step(1f / 60f);
	if (++frame == triggerFrame)
	{
		video.TriggerStartVideo();
	}
	var prompt = game.ui.cinematicSkipPopup;
	if (frame % 6 == 0 && prompt.gameObject.activeSelf)
	{
		float fill = prompt.GetComponent<UnityEngine.UI.Image>()?.fillAmount ?? 0f;
		Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,5:0.0} s  prompt \"{1}\"  bar {2:0.00}",
			frame / 60f, prompt.text.text, fill));
	}
}

string Option(string name)
{
	int at = arguments.IndexOf(name);
	if (at < 0 || at + 1 >= arguments.Count)
	{
		return null;
	}
	string value = arguments[at + 1];
	arguments.RemoveRange(at, 2);
	return value;
}
