/*
 * Stand-in for another mod (Harmony id io.github.vitaxses.qol) with its cutscene setting on: a
 * prefix on InputHandler.SetSkipMode that turns every skip prompt into an instant skip.
 */
using GlobalEnums;
using HarmonyLib;

namespace OtherMod
{
	public static class ForceInstantSkip
	{
		public const string HarmonyId = "io.github.vitaxses.qol";

		/// <summary>Installs the prefix, as the other mod does at its load.</summary>
		public static Harmony Install()
		{
			var harmony = new Harmony(HarmonyId);
			harmony.Patch(AccessTools.Method(typeof(InputHandler), "SetSkipMode"),
				prefix: new HarmonyMethod(typeof(ForceInstantSkip), nameof(Prefix)));
			return harmony;
		}

		private static void Prefix(ref SkipPromptMode newMode)
		{
			if (newMode == SkipPromptMode.SKIP_PROMPT)
			{
				newMode = SkipPromptMode.SKIP_INSTANT;
			}
		}
	}
}
