using System;

namespace DalsaNia;

/// <summary>
/// One attempt at a time. The gate finishes once an attempt created a master or Stop is called;
/// an attempt that created nothing lets a later TryBegin try again.
/// </summary>
public sealed class OpeningAttemptGate
{
	private bool busy;
	public bool Finished { get; private set; }
	public bool TryBegin()
	{
		if (Finished || busy) return false;
		busy = true; return true;
	}
	public void End(bool anyMaster)
	{
		if (!busy) throw new InvalidOperationException("No active opening attempt.");
		busy = false;
		if (anyMaster) Finished = true;
	}
	public void Stop() { Finished = true; }
}
