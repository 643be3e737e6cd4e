/*
 * Draws the hold prompt on the game's cutscene prompt for HoldSkip: a bar whose fill is the hold,
 * added once to the prompt's object, and the prompt's text line. The text is PromptText when it is
 * set; otherwise "Hold any button to skip" in English, and in each other language the game's word
 * for "Hold" before the game's own prompt line.
 */
using TeamCherry.Localization;
using UnityEngine.UI;

namespace SilksongHoldToSkip
{
	/// <summary>
	/// The bar and the text of the hold prompt on the game's cutscene prompt.
	/// </summary>
	internal static class SkipPromptView
	{
		private const string EnglishText = "Hold any button to skip";

		private static Image _bar;
		private static Text _text;

		/// <summary>
		/// Adds the bar to the prompt of this UIManager, once; the Unity null check adds it again
		/// after the prompt was destroyed.
		/// </summary>
		internal static void Attach(UIManager ui)
		{
			if (_bar != null)
			{
				return;
			}
			CinematicSkipPopup popup = ui.cinematicSkipPopup;
			_text = popup.text;
			_bar = popup.gameObject.AddComponent<Image>();
			_bar.fillAmount = 0f;
		}

		/// <summary>
		/// Shows the bar and sets the text. Called right after the game's ShowCutscenePrompt, so the
		/// text still holds the game's own line.
		/// </summary>
		internal static void Show()
		{
			_bar.enabled = true;
			string text = Plugin.PromptText.Value;
			if (string.IsNullOrEmpty(text))
			{
				text = Language.CurrentLanguage() == LanguageCode.EN ? EnglishText :
					Language.Get("HOLD", "Prompts") + " " + _text.text;
			}
			_text.text = text;
		}

		/// <summary>The prompt is hidden: the bar is emptied and hidden.</summary>
		internal static void Reset()
		{
			_bar.fillAmount = 0f;
			_bar.enabled = false;
		}

		internal static void HideBar()
		{
			if (_bar != null)
			{
				_bar.enabled = false;
			}
		}

		/// <summary>
		/// The bar's fill is the shown part of the hold; during Confirm (confirmProgress 0..1) it
		/// stays full.
		/// </summary>
		internal static void Render(float shown, float confirmProgress)
		{
			_bar.fillAmount = confirmProgress >= 0f ? 1f : shown;
		}
	}
}
