/*
 * Replaces the game's press-to-skip with a hold. While the input handler is in SKIP_PROMPT mode,
 * the prefix on CutsceneInput takes over: it shows the prompt on a press, captures the first
 * pressed button or key, and counts the unscaled seconds it stays down. A phase machine links this
 * prefix to LateTick, which the plugin calls from LateUpdate. Holding fills the bar. A release
 * moves to Idle, where the bar drains and the prompt hides after 3 seconds. A full hold calls the
 * game's skip and enters Confirm, which keeps the prompt up 0.3 seconds before an instant hide.
 */
using System;
using GlobalEnums;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilksongHoldToSkip
{
	/// <summary>
	/// The hold to skip: a press on a cutscene with the skip prompt shows the hold bar, and a hold of
	/// that key or button for HoldSeconds skips the cutscene.
	/// </summary>
	internal static class HoldSkip
	{
		private const float IdleSeconds = 3f;
		private const float ConfirmSeconds = 0.3f;
		/// <summary>
		/// Bar fraction per second: a full bar drains to empty in 1/3 s.
		/// </summary>
		private const float DrainPerSecond = 3f;

		internal static bool Ready;

		private static bool Enabled => Ready && Plugin.HoldToSkip.Value;

		private static Phase _phase;

		private enum Phase { Hidden, Idle, Holding, Confirm }

		/// <summary>The seconds held, and the fraction (0..1) that the bar shows.</summary>
		private static float _held;
		private static float _shown;

		/// <summary>Seconds in the current phase.</summary>
		private static float _timer;

		/// <summary>The frame of the last CutsceneInput call of a cutscene that can be skipped.</summary>
		private static int _inputFrame;

		private static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

		private static KeyCode _key;
		private static InputControl _control;

		internal static bool BeforeCutsceneInput(InputHandler __instance)
		{
			if (!Enabled || __instance == null || __instance.SkipMode != SkipPromptMode.SKIP_PROMPT)
			{
				return true;
			}
			var gm = GameManager.UnsafeInstance;
			if (gm == null || gm.ui == null)
			{
				return true;
			}

			// Returning false skips the game's CutsceneInput, so no new press-to-skip starts while
			// a skip is under way or being confirmed.
			if (__instance.skippingCutscene || _phase == Phase.Confirm)
			{
				return false;
			}
			// Stamped before the branches, so LateTick can see that this cutscene still takes
			// input in this frame.
			_inputFrame = Time.frameCount;

			float seconds = Plugin.HoldSeconds.Value;

			if (_phase == Phase.Holding)
			{
				if (!SourceHeld())
				{
					Release();
					return false;
				}
				// Unscaled time keeps the hold length independent of timeScale. Example: at 60 fps
				// with HoldSeconds 1.0, about 60 frames of holding reach the limit.
				_held += Time.unscaledDeltaTime;
				if (_held >= seconds)
				{
					Complete(__instance, gm);
				}
				return false;
			}

			InputDevice pad = __instance.gameController;
			// Any key or mouse-button press counts, as does any button of the handler's
			// controller.
			bool pressed = Input.anyKeyDown || (pad != null && pad.AnyButtonWasPressed);
			if (!pressed)
			{
				return false;
			}
			if (_phase == Phase.Hidden)
			{
				Plugin.Log.LogInfo($"[HoldSkip] Hold prompt shown in " +
					$"{SceneManager.GetActiveScene().name} ({seconds:0.##} s).");
			}
			gm.ui.ShowCutscenePrompt(CinematicSkipPopup.Texts.InProgress);
			SkipPromptView.Attach(gm.ui);
			SkipPromptView.Show();
			if (CaptureSource(pad))
			{
				_phase = Phase.Holding;
				// The hold resumes from the drained bar instead of from zero. Example: with
				// HoldSeconds 1.5 and a bar at 0.4, _held starts at 0.6, so 0.9 s more completes
				// it.
				_held = _shown * seconds;
			}
			else
			{
				// No single source was captured, so the prompt stays up in Idle, draining and
				// timing out as after a release.
				Release();
			}
			return false;
		}

		internal static bool BeforeHidePrompt(bool isInstant, Action onEnd)
		{
			if (_phase == Phase.Hidden)
			{
				// The game's prompt, or a hide the game itself started.
				return true;
			}
			// During Confirm the game's own animated hide runs. An instant hide is dropped but its
			// callback is still invoked, so the prompt stays until LateTick hides it; LateTick
			// sets Hidden first, so its own instant hide passes through here.
			if (_phase == Phase.Confirm)
			{
				if (!isInstant)
				{
					return true;
				}
				onEnd?.Invoke();
				return false;
			}
			// A hide that the game starts while the player is holding or idle also ends this mod's
			// prompt state.
			_phase = Phase.Hidden;
			_shown = 0f;
			SkipPromptView.Reset();
			return true;
		}

		internal static void LateTick()
		{
			// While the feature is off, the bar is hidden on every frame; a phase already under
			// way still runs to its end.
			if (!Enabled)
			{
				SkipPromptView.HideBar();
			}
			if (_phase == Phase.Hidden)
			{
				return;
			}

			float dt = Time.unscaledDeltaTime;
			switch (_phase)
			{
				case Phase.Holding:
				{
					// CutsceneInput was not called in this frame, for example because the skip
					// mode left SKIP_PROMPT, so a hold in progress counts as released.
					if (_inputFrame != Time.frameCount)
					{
						Release();
					}
					else
					{
						_shown = Mathf.Clamp01(_held / Plugin.HoldSeconds.Value);
					}
					break;
				}
				case Phase.Idle:
				{
					_shown = Mathf.MoveTowards(_shown, 0f, DrainPerSecond * dt);
					_timer += dt;
					if (_timer >= IdleSeconds)
					{
						_phase = Phase.Hidden;
						_shown = 0f;
						SkipPromptView.Reset();
						HidePrompt(isInstant: false);
						return;
					}
					break;
				}
				case Phase.Confirm:
				{
					_timer += dt;
					if (_timer >= ConfirmSeconds)
					{
						_phase = Phase.Hidden;
						_shown = 0f;
						SkipPromptView.Reset();
						HidePrompt(isInstant: true);
						return;
					}
					break;
				}
			}

			// The second value is the Confirm progress from 0 to 1, and −1 outside Confirm.
			SkipPromptView.Render(_shown, _phase == Phase.Confirm ? _timer / ConfirmSeconds : -1f);
		}

		private static void Complete(InputHandler input, GameManager gm)
		{
			_phase = Phase.Confirm;
			_timer = 0f;
			_shown = 1f;
			Plugin.Log.LogInfo($"[HoldSkip] Hold complete in {SceneManager.GetActiveScene().name}.");

			// Set before SkipCutscene, so BeforeCutsceneInput returns early on later frames.
			// SkipCutscene also passes through CutsceneSkip.BeforeSkipCutscene, which marks the
			// skip as used.
			input.skippingCutscene = true;
			gm.SkipCutscene();
		}

		private static void Release()
		{
			_phase = Phase.Idle;
			_timer = 0f;
		}

		private static void HidePrompt(bool isInstant)
		{
			var gm = GameManager.UnsafeInstance;
			if (gm != null && gm.ui != null)
			{
				gm.ui.HideCutscenePrompt(isInstant, null);
			}
		}

		/// <summary>The button or key of the hold: the first one pressed in this frame.</summary>
		private static bool CaptureSource(InputDevice pad)
		{
			_control = null;
			_key = KeyCode.None;
			if (pad != null)
			{
				int count = pad.Controls.Count;
				for (int i = 0; i < count; i++)
				{
					var control = pad.Controls[i];
					if (control != null && control.IsButton && control.WasPressed)
					{
						_control = control;
						return true;
					}
				}
			}
			// Keys are tried in KeyCode enum order, so with two keys down in one frame the lower
			// enum value wins, and any controller button is taken before any key.
			for (int i = 0; i < Keys.Length; i++)
			{
				KeyCode key = Keys[i];
				if (key != KeyCode.None && Input.GetKeyDown(key))
				{
					_key = key;
					return true;
				}
			}
			return false;
		}

		private static bool SourceHeld()
		{
			// _control is cleared when a key is captured, so the key is only read when no
			// controller button was captured.
			return _control != null ? _control.IsPressed : Input.GetKey(_key);
		}
	}
}
