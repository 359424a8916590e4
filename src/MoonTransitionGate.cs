/*
 * Lets one owner claim one moon route: the first TryShip or PermitPortal on an unclaimed gate
 * fixes it, and after that only the portal's owner, compared by reference, may proceed.
 */
namespace DalsaNia;

public sealed class MoonTransitionGate
{
	private object owner;
	public MoonRoute Route { get; private set; }
	public bool TryShip(object candidate)
	{
		if (Route != MoonRoute.None) return false;
		Route = MoonRoute.Ship; owner = candidate; return true;
	}
	public bool PermitPortal(object candidate)
	{
		if (Route == MoonRoute.None) { Route = MoonRoute.Portal; owner = candidate; return true; }
		return Route == MoonRoute.Portal && ReferenceEquals(owner, candidate);
	}
	public bool MayBegin(object candidate) { return Route == MoonRoute.None || Route == MoonRoute.Portal && ReferenceEquals(owner, candidate); }
}
