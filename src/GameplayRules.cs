/*
 * Stateless rules: exact, case-sensitive scene-name checks, capped income arithmetic, and the gate
 * that TeleporterFeature consults before allowing stage-wide charging.
 */
using System;
using System.Collections.Generic;

namespace DalsaNia
{
    public static class GameplayRules
    {
        public const float EventCreditMultiplier = 1.2f;

        // Scenes counted as ordinary stages.
        public static IReadOnlyCollection<string> OrdinaryScenes { get; } = Array.AsReadOnly(new[] {
            "ancientloft", "blackbeach", "blackbeach2", "conduitcanyon", "dampcavesimple", "foggyswamp", "frozenwall", "fungal", "golemplains", "golemplains2", "goolake", "habitat", "habitatfall", "helminthroost", "ironalluvium", "ironalluvium2", "lakes", "lakesnight", "lemuriantemple", "mire", "nest", "repurposedcrater", "rootjungle", "sanctum", "shipgraveyard", "skymeadow", "snowyforest", "sulfurpools", "village", "villagenight", "wispgraveyard"});

        /// <summary>
        /// Built once from OrdinaryScenes with an ordinal comparer, so lookups are exact and
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ordinary = new HashSet<string>(OrdinaryScenes, StringComparer.Ordinal);

        /// <summary>
        /// The money &lt; cap test avoids unsigned underflow in cap - money. Example: money 90, cap
        /// 100, payout 25 gives Min(25, 10) = 10; money 100 or more gives 0.
        /// </summary>
        public static uint CappedIncome(uint money, uint cap, uint payout)
            => money < cap ? Math.Min(payout, cap - money) : 0U;

        public static bool IsOrdinaryScene(string name) => ordinary.Contains(name);

        public static bool IsIncomeScene(string name) => IsOrdinaryScene(name) || name == "goldshores";

        /// <summary>
        /// Any name beginning with "artifactworld" qualifies, in addition to the exact names.
        /// </summary>
        public static bool CanScanDeparture(string name)
            => IsOrdinaryScene(name) || name == "goldshores" || name.StartsWith("artifactworld", StringComparison.Ordinal) || name == "arena" || name == "voidstage";

        /// <summary>
        /// Denied whenever Focused Convergence is held, or when E2 is enabled in an Eclipse 2+ run;
        /// focusedConvergence defaults to false.
        /// </summary>
        public static bool StageWideAllowed(bool featureEnabled, bool eclipse2OrHigher, bool e2Enabled, bool focusedConvergence = false)
            => featureEnabled && !focusedConvergence && !(eclipse2OrHigher && e2Enabled);
    }
}
