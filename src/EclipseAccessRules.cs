/*
 * Pure rules and layout math for the Eclipse screens. They cover selectable levels, the penalty
 * level, medal tones, one-step badge progress and a gate that awards each identity once. They also
 * rewrite one numbered description line and size the portrait grid and badge row.
 */
using System;
using System.Collections.Generic;

namespace DalsaNia
{
	public static class EclipseAccessRules
	{
		public static bool IsSelectableLevel(int level)
		{
			return 1 <= level && level <= 8;
		}

		public static int LobbyPenaltyLevel(int nativeLevel, int selectedLevel)
		{
			// An invalid selection falls back to the native level clamped to 1..8. For example,
			// native 12 gives 8 and native 0 gives 1.
			return IsSelectableLevel(selectedLevel) ? selectedLevel : Math.Max(1, Math.Min(8, nativeLevel));
		}

		public static EclipseMedalTone MedalTone(int completed, int allSurvivorMinimum, int level)
		{
			if (!HasBadge(completed, level)) return EclipseMedalTone.Unearned;
			// Gold also needs the lowest completion across all survivors to reach the level.
			// Otherwise an earned badge shows silver.
			return allSurvivorMinimum >= level ? EclipseMedalTone.Gold : EclipseMedalTone.Silver;
		}

		public static bool HasBadge(int completed, int level)
		{
			return IsSelectableLevel(level) && completed >= level;
		}

		public static string ProgressNotice(string survivor, int completed, int selected)
		{
			if (!IsSelectableLevel(selected)) return "Select an Eclipse level. Wins advance one badge at a time.";
			if (completed >= 8) return survivor + " has already earned all Eclipse badges.";
			if (selected <= completed) return "A win at Eclipse " + selected + " will not award a new Eclipse badge for " + survivor + ".";
			return "A win at Eclipse " + selected + " will only award the Eclipse " + (completed+1) + " badge for " + survivor + ".";
		}

		public static int ProgressAfterWin(int completed, int played, bool won)
		{
			// Progress rises by exactly one, and only for a won run played above the current level
			// and at most 8. Completed 3 with played 8 gives 4, and played 3 gives 3. Completed 9
			// is clamped to 8 and stays 8.
			completed = Math.Max(0, Math.Min(8, completed));
			return won && played >= completed + 1 && played <= 8 ? completed + 1 : completed;
		}
	}

	public sealed class EclipseAwardGate<T>
	{
		private readonly HashSet<T> processed = new HashSet<T>();
		public bool TryAward(T identity, int completed, int played, bool won, out int after)
		{
			after = EclipseAccessRules.ProgressAfterWin(completed, played, won);
			// Because of short-circuiting, the identity is recorded only when the win advances
			// progress. A repeated identity returns false even though after still holds the
			// advanced value.
			return after > completed && processed.Add(identity);
		}
	}

	public static class EclipseDescriptionText
	{
		public const string Level1 = "Stages start with a boss enemy costing no credits that yields little gold.";
		public const string Level2 = "Teleporter credits increased +20%; removes stage-wide charging.";
		public const string Level5 = "Healing -25%; all healing delivered over time.";
		public const string Level6 = "Gold gain scales worse through runs";
		public const string Level8 = "Permanent health loss from damage; Self-damaging abilities excluded";
		public static string Highlight(string text) { return "<color=#C586FF><b>" + (text ?? "") + "</b></color>"; }
		public static string Format(int level, string text)
		{
			return level == 8 && text == Level8 ? "Permanent health loss from damage; " + Highlight("Self-damaging abilities excluded")
				: Highlight(text);
		}
		/// <summary>
		/// Replaces everything after the (level) label to the end of that line. Style tags in the
		/// replaced text are balanced: openers raise depth and closers lower it. A closer with no
		/// opener in that text is kept and appended after the new text, so a style opened before
		/// the label still closes.
		/// </summary>
		public static string ReplaceLine(string text, int level, string replacement)
		{
			return System.Text.RegularExpressions.Regex.Replace(text, "(<mspace=[^>]+>\\(" + level + "\\)</mspace>)[^\\r\\n]*", delegate(System.Text.RegularExpressions.Match match) {
					int depth = 0;
					System.Text.StringBuilder allowed = new System.Text.StringBuilder();
					foreach (System.Text.RegularExpressions.Match tag in System.Text.RegularExpressions.Regex.Matches(match.Value.Substring(match.Groups[1].Length), "<style(?:=[^>]+)?>|</style>"))
					{
						if (!tag.Value.StartsWith("</")) depth++;
						else if (depth > 0) depth--;
						else allowed.Append(tag.Value);
					}
					return match.Groups[1].Value + " " + Format(level, replacement) + allowed;
				});
		}
	}

	public readonly struct EclipseOverviewLayout
	{
		public const double HeaderHeight = 44, BadgePanelHeight = 120, BadgeGap = 12, PortraitSpacing = 8, NormalBadgeSize = 64;
		public int Rows { get; }
		public double CellSize { get; }
		public double ContentHeight { get; }
		public double ViewportHeight { get; }
		public double BadgeTop { get { return HeaderHeight + ViewportHeight + BadgeGap; } }
		public double BadgeSize { get; }
		public bool Scrolls { get { return ContentHeight > ViewportHeight + 0.01; } }
		private EclipseOverviewLayout(int rows, double cell, double content, double viewport, double badge)
		{
			Rows = rows; CellSize = cell; ContentHeight = content; ViewportHeight = viewport; BadgeSize = badge;
		}
		public static EclipseOverviewLayout Calculate(double width, double height, int count, int columns, double horizontalPadding, double verticalPadding)
		{
			if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0) width = 1;
			if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0) height = 1;
			count = Math.Max(0,count); columns = Math.Max(1,columns);
			// Ceiling division: 10 portraits in 4 columns give 3 rows.
			int rows = count/columns + (count%columns != 0 ? 1 : 0);
			// Width 500, padding 20 and 4 columns give (500 - 20 - 3*8) / 4 = 114 per cell. A cell
			// is never below 1.
			double cell = Math.Max(1, (width - horizontalPadding - (columns-1) * PortraitSpacing) / columns);
			double content = verticalPadding + rows * cell + Math.Max(0, rows-1) * PortraitSpacing;
			double viewport = Math.Max(1, height - HeaderHeight - BadgePanelHeight - BadgeGap);
			// Eight badges share the width left after fixed margins, capped at 64. Width 500 gives
			// (500 - 28 - 84) / 8 = 48.5.
			double badge = Math.Min(NormalBadgeSize, Math.Max(1, (width - 28 - 6 * 14) / 8));
			// The viewport shrinks to the content height when the content fits. Scrolls is
			// therefore true only when content exceeds the available space by more than 0.01.
			return new EclipseOverviewLayout(rows, cell, content, Math.Min(Math.Max(1, content), viewport), badge);
		}
	}
}
