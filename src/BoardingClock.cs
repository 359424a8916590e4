namespace DalsaNia;

/// <summary>
/// Counts how long every living participant has stayed aboard. The count starts at the first
/// step with everyone aboard, so that step adds no time. aboard -1 (holdout inactive), nobody
/// living, anyone pending revival or anyone outside is a break and restarts the count. A negative
/// or non-finite delta adds nothing, and a 1e-6 tolerance absorbs float drift.
/// </summary>
public sealed class BoardingClock
{
	private bool holding;
	private double elapsed;

	public bool Step(int aboard, int living, int pending, float delta, float debounce)
	{
		if (aboard < 0 || living <= 0 || pending > 0 || aboard != living) { Reset(); return false; }
		if (holding && HealingEconomyRules.Finite(delta) && delta > 0) elapsed += delta;
		holding = true;
		return elapsed + 0.000001 >= debounce;
	}

	public void Reset() { holding = false; elapsed = 0; }
}
