/*
 * Declares DalsaNia's choice enums, where each first member is the zero default and only
 * IncomeStagePolicy is byte-backed.
 */
namespace DalsaNia;

/// <summary>Sent over the wire as a byte.</summary>
public enum IncomeStagePolicy : byte { VerifiedOrdinaryStages, AllAdventureCombatStages }
public enum ReplacementRule { Replacement, Vanilla }
public enum AdjustmentRule { Adjusted, Vanilla }
public enum EclipseMedalTone { Unearned, Silver, Gold }
public enum MoonRoute { None, Ship, Portal }
public enum OpeningElite { None, Tier1, Tier2 }
