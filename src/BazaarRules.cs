/*
 * Seeded bazaar draws and per-visit limits. BazaarRandom gives a repeatable stream and HeresyRules
 * picks from two pools with it. BazaarVisitGate allows one successful refresh per player, with one
 * refresh in progress at a time.
 */
using System;
using System.Collections.Generic;

namespace DalsaNia {
	public struct BazaarRandom {
		public ulong State;
		public BazaarRandom(ulong state) { State = state; }
		/// <summary>
		/// Multiplication binds before ^, so visit is scaled first. It is then mixed with the seed
		/// and a constant whose lowest bit differs with heresy, giving distinct streams per visit
		/// and per flag.
		/// </summary>
		public static BazaarRandom ForVisit(ulong runSeed, uint visit, bool heresy) { return new BazaarRandom(runSeed ^ visit * 15074714826142052245UL ^ (heresy ? 6067572782258079285UL : 6067572782258079284UL)); }
		public ulong Next() { State = unchecked(State + 11400714819323198485UL); ulong z=unchecked((State ^ (State >>30)) * 13787848793156543929UL), x=unchecked((z ^ (z>>27)) * 10723151780598845931UL); return x ^ (x>>31); }
		public double Fraction() { return (Next() >> 11) * (1d / 9007199254740992d); }
		public int Index(int count) {
			if (count <= 0) throw new ArgumentOutOfRangeException("count");
			// limit is 2^64 mod n. Redrawing values below it leaves a count of values divisible by
			// n, so the modulo is unbiased. For count 3, limit is 1 and only 0 is redrawn.
			ulong n = (ulong)count, limit = unchecked((ulong.MaxValue-n+1)%n), value;
			do value = Next(); while (value < limit);
			return (int)(value % n);
		}
	}
	public static class HeresyRules {
		public static T Choose<T>(IReadOnlyList<T> heresy, IReadOnlyList<T> other, float probability, ref BazaarRandom rng) {
			if (heresy.Count == 0 && other.Count == 0) throw new InvalidOperationException("No eligible lunar merchandise.");
			// Non-finite input becomes 0.85 and is then clamped to 0..1. If the chosen pool is
			// empty, the other pool is used.
			if (float.IsNaN(probability) || float.IsInfinity(probability)) probability = 0.85f;
			probability = Math.Max(0f, Math.Min(1f, probability));
			bool use = rng.Fraction() < probability;
			IReadOnlyList<T> chosen = use ? heresy : other;
			if (chosen.Count == 0) chosen = use ? other : heresy;
			return chosen[rng.Index(chosen.Count)];
		}
	}
	public sealed class BazaarVisitGate<TPlayer> {
		private readonly HashSet<TPlayer> used = new HashSet<TPlayer>();
		private TPlayer current;
		public bool Busy { get; private set; }
		public bool HasUsed(TPlayer player) { return used.Contains(player); }
		public bool HasRemainingUse(IEnumerable<TPlayer> players) { foreach (TPlayer player in players) if (!HasUsed(player)) return true; return false; }
		public bool TryBegin(TPlayer player) { if (Busy || HasUsed(player)) return false; current = player; Busy = true; return true; }
		/// <summary>
		/// Only a successful finish marks the player as used. A failure frees the gate so the same
		/// player can retry.
		/// </summary>
		public void Finish(bool success) { if (!Busy) throw new InvalidOperationException("No active refresh."); if (success) used.Add(current); current = default(TPlayer); Busy = false; }
		public void Reset() { Busy=false; current=default(TPlayer); used.Clear(); }
	}
}
