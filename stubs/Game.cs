/*
 * Stand-in for the game (and its PlayMaker, InControl and TeamCherry.Localization parts): not the
 * game, only the types and members that src/ calls, with the plain behaviour that lets the plug-in
 * run. GameManager brings up the input handler, the UI and the cameras. A cutscene (CinematicPlayer
 * or CutsceneHelper) sets the skip mode, and while it plays the input handler does the game's
 * press-to-skip each frame. Members marked "not the game's" are for the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using InControl;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GlobalEnums
{
	public enum SkipPromptMode { SKIP_PROMPT, SKIP_INSTANT, NOT_SKIPPABLE }

	public enum GameState { PLAYING, CUTSCENE }
}

/// <summary>The game's manager: on Awake it adds the input handler, the UI and the cameras.</summary>
public class GameManager : MonoBehaviour
{
	public static GameManager UnsafeInstance { get; private set; }

	public InputHandler inputHandler;
	public UIManager ui;
	public GameState GameState { get; private set; }

	private Action _skip;

	private void Awake()
	{
		UnsafeInstance = this;
		DontDestroyOnLoad(gameObject);
		inputHandler = gameObject.AddComponent<InputHandler>();
		ui = gameObject.AddComponent<UIManager>();
		gameObject.AddComponent<GameCameras>();
	}

	internal void PlayCutscene(Action skip)
	{
		GameState = GameState.CUTSCENE;
		_skip = skip;
		inputHandler.skippingCutscene = false;
	}

	internal void EndCutscene() => GameState = GameState.PLAYING;

	/// <summary>Hides the prompt at once, then skips what plays.</summary>
	public void SkipCutscene()
	{
		ui.HideCutscenePrompt(true, _skip);
	}
}

public class InputHandler : MonoBehaviour
{
	private SkipPromptMode skipMode = SkipPromptMode.NOT_SKIPPABLE;
	public SkipPromptMode SkipMode => skipMode;

	public bool skippingCutscene;
	public bool acceptingInput = true;
	public InputDevice gameController = new InputDevice();

	public void SetSkipMode(SkipPromptMode newMode)
	{
		skipMode = newMode;
	}

	private void Update()
	{
		if (GameManager.UnsafeInstance.GameState == GameState.CUTSCENE)
		{
			CutsceneInput();
		}
	}

	/// <summary>SKIP_PROMPT: a first press shows the prompt and the next skips; SKIP_INSTANT: a press skips.</summary>
	public void CutsceneInput()
	{
		var gm = GameManager.UnsafeInstance;
		if (skippingCutscene || skipMode == SkipPromptMode.NOT_SKIPPABLE ||
			!(Input.anyKeyDown || gameController.AnyButtonWasPressed))
		{
			return;
		}
		if (skipMode == SkipPromptMode.SKIP_PROMPT && !gm.ui.cinematicSkipPopup.gameObject.activeSelf)
		{
			gm.ui.ShowCutscenePrompt(CinematicSkipPopup.Texts.Skip);
			return;
		}
		skippingCutscene = true;
		gm.SkipCutscene();
	}
}

public class UIManager : MonoBehaviour
{
	public CinematicSkipPopup cinematicSkipPopup;

	private void Awake()
	{
		var go = new GameObject("CinematicSkipPopup");
		DontDestroyOnLoad(go);
		cinematicSkipPopup = go.AddComponent<CinematicSkipPopup>();
	}

	public void ShowCutscenePrompt(CinematicSkipPopup.Texts text) => cinematicSkipPopup.Show(text);

	public void HideCutscenePrompt(bool isInstant, Action onEnd)
	{
		cinematicSkipPopup.gameObject.SetActive(false);
		onEnd?.Invoke();
	}
}

/// <summary>The cutscene prompt: a hidden object with its text line.</summary>
public class CinematicSkipPopup : MonoBehaviour
{
	public enum Texts { Skip, InProgress }

	public Text text;

	private void Awake()
	{
		text = gameObject.AddComponent<Text>();
		gameObject.SetActive(false);
	}

	internal void Show(Texts line)
	{
		gameObject.SetActive(true);
		text.text = Language.Get(line.ToString(), "Prompts");
	}
}

public class CameraController
{
	public bool IsBloomForced { get; set; }
}

public class GameCameras : MonoBehaviour
{
	private static GameCameras _instance;
	public static GameCameras SilentInstance => _instance;

	public CameraController cameraController = new CameraController();

	private void Awake() => _instance = this;

	/// <summary>The camera goes back to the game.</summary>
	public void OnCinematicEnd() => GameManager.UnsafeInstance.EndCutscene();
}

/// <summary>A video: plays for its length from Start or from TriggerStartVideo, then loads nextScene if set.</summary>
public class CinematicPlayer : MonoBehaviour
{
	public enum VideoType { OPENING, ROOM, ENDING, EPILOGUE }
	public enum MovieTrigger { INSTANTLY, MANUAL_TRIGGER }

	public VideoType videoType;
	public MovieTrigger playTrigger;
	public SkipPromptMode skipMode = SkipPromptMode.NOT_SKIPPABLE;
	public float length = 5f;
	public string nextScene;

	/// <summary>Not the game's: the video plays, and it was skipped.</summary>
	public bool IsPlaying { get; private set; }
	public bool Skipped { get; private set; }

	private float _elapsed;

	private void Start()
	{
		if (playTrigger == MovieTrigger.INSTANTLY)
		{
			Play();
		}
	}

	public void TriggerStartVideo() => Play();

	private void Play()
	{
		IsPlaying = true;
		GameManager.UnsafeInstance.PlayCutscene(() => End(skipped: true));
		GameManager.UnsafeInstance.inputHandler.SetSkipMode(skipMode);
	}

	private void Update()
	{
		if (IsPlaying && (_elapsed += Time.deltaTime) >= length)
		{
			End(skipped: false);
		}
	}

	private void End(bool skipped)
	{
		IsPlaying = false;
		Skipped = skipped;
		GameCameras.SilentInstance.OnCinematicEnd();
		if (!string.IsNullOrEmpty(nextScene))
		{
			SceneManager.LoadScene(nextScene);
		}
	}
}

/// <summary>A cutscene scene such as the credits: its Skip fades out for 0.5 s and loads its next scene.</summary>
public class CutsceneHelper : MonoBehaviour
{
	public enum NextScene { MAIN_MENU, CINE_END }

	public SkipPromptMode skipMode = SkipPromptMode.NOT_SKIPPABLE;
	public NextScene nextSceneType;
	public bool startSkipLocked;

	/// <summary>Not the game's: Skip has run.</summary>
	public bool Skipped { get; private set; }

	private void Start()
	{
		GameManager.UnsafeInstance.PlayCutscene(Skip);
		if (!startSkipLocked)
		{
			GameManager.UnsafeInstance.inputHandler.SetSkipMode(skipMode);
		}
	}

	public void Skip()
	{
		if (!Skipped)
		{
			Skipped = true;
			StartCoroutine(ToNextScene());
		}
	}

	private IEnumerator ToNextScene()
	{
		for (float t = 0f; t < 0.5f; t += Time.deltaTime)
		{
			yield return null;
		}
		GameManager.UnsafeInstance.EndCutscene();
		SceneManager.LoadScene(nextSceneType.ToString());
	}
}

/// <summary>The credits: they roll on a coroutine to the credits' music snapshot.</summary>
public class CreditsHelper : MonoBehaviour
{
	private AudioMixerSnapshot musicSnapshot = new AudioMixerSnapshot { name = "Credits" };
	private AudioMixerSnapshot silentSnapshot = new AudioMixerSnapshot { name = "Silent" };

	/// <summary>Not the game's: the seconds the credits have rolled.</summary>
	public float rolled;

	private void Start()
	{
		musicSnapshot.TransitionTo(0f);
		StartCoroutine(Roll());
	}

	private IEnumerator Roll()
	{
		while (true)
		{
			rolled += Time.deltaTime;
			yield return null;
		}
	}
}

/// <summary>A PlayMaker state machine: a name and float variables; FsmList holds every one made.</summary>
public class PlayMakerFSM : MonoBehaviour
{
	public static List<PlayMakerFSM> FsmList { get; } = new List<PlayMakerFSM>();

	public string FsmName;
	public FsmVariables FsmVariables = new FsmVariables();

	private void Awake() => FsmList.Add(this);
}

namespace HutongGames.PlayMaker
{
	public class FsmVariables
	{
		public FsmFloat[] FloatVariables = new FsmFloat[0];
	}

	public class FsmFloat
	{
		public string Name;
		public float Value;
	}
}

namespace InControl
{
	/// <summary>A controller with the buttons A, B, X, Y and the analog LeftStickX.</summary>
	public class InputDevice
	{
		public ReadOnlyCollection<InputControl> Controls { get; } = Array.AsReadOnly(new[]
		{
			new InputControl("LeftStickX", false), new InputControl("A", true), new InputControl("B", true),
			new InputControl("X", true), new InputControl("Y", true),
		});

		public bool AnyButtonWasPressed => Controls.Any(c => c.IsButton && c.WasPressed);
	}

	/// <summary>A control, fed by the host: set down, it counts as pressed in the next frame.</summary>
	public class InputControl
	{
		public string Handle { get; }
		public bool IsButton { get; }
		public bool IsPressed { get; private set; }
		public bool WasPressed => IsPressed && _downFrom == Time.frameCount;

		private int _downFrom;

		public InputControl(string handle, bool isButton)
		{
			Handle = handle;
			IsButton = isButton;
		}

		/// <summary>Not InControl's: the host sets the control down or up before the next frame.</summary>
		public void SetPressed(bool down)
		{
			if (down && !IsPressed)
			{
				_downFrom = Time.frameCount + 1;
			}
			IsPressed = down;
		}
	}
}

namespace TeamCherry.Localization
{
	public enum LanguageCode { EN, DE }

	/// <summary>The game's texts in English and German.</summary>
	public static class Language
	{
		private static LanguageCode _current = LanguageCode.EN;

		private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
		{
			["Prompts.HOLD"] = new[] { "Hold", "Halten" },
			["Prompts.Skip"] = new[] { "Press any button to skip", "Beliebige Taste zum Überspringen" },
			["Prompts.InProgress"] = new[] { "to skip", "zum Überspringen" },
		};

		public static LanguageCode CurrentLanguage() => _current;

		public static void SwitchLanguage(LanguageCode code) => _current = code;

		public static string Get(string key, string sheetTitle) => Texts[sheetTitle + "." + key][(int)_current];
	}
}
