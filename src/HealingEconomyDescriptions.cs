/*
 * Rewrites the Eclipse 5 to 8 description strings to match the enabled settings, by hooking
 * localized lookup for as long as the instance lives.
 */
using System;
using System.Text.RegularExpressions;
using On.RoR2;

namespace DalsaNia;

internal sealed class HealingEconomyDescriptions : IDisposable
{
   readonly Func<PhaseSettings> settings;
   internal HealingEconomyDescriptions(Func<PhaseSettings> settings) { this.settings = settings; Language.GetLocalizedStringByToken += Describe; }
   /// <summary>
   /// The level-five line is replaced in all four tokens, the level-six line in all but ECLIPSE_5,
   /// and the level-eight line only in ECLIPSE_8. Null settings leave the text as returned.
   /// </summary>
   string Describe(Language.orig_GetLocalizedStringByToken orig, RoR2.Language self, string token) { var value = orig(self, token); var configured = settings(); if (configured == null || !Regex.IsMatch(token, "^ECLIPSE_[5-8]_DESCRIPTION$"))return value; if (configured.HealingOverTime) value = EclipseDescriptionText.ReplaceLine(value, 5, EclipseDescriptionText.Level5); if (configured.EnemyGoldGrowth && token != "ECLIPSE_5_DESCRIPTION")value = EclipseDescriptionText.ReplaceLine(value, 6, EclipseDescriptionText.Level6); if (configured.AbilityCurseExemption && token == "ECLIPSE_8_DESCRIPTION")value = EclipseDescriptionText.ReplaceLine(value, 8, EclipseDescriptionText.Level8); return value; }
   public void Dispose() => Language.GetLocalizedStringByToken -= Describe;
}
