using System.Collections.Generic;

namespace TheSilentZox;

/// <summary>
/// Tracks authoritative portal-link targets between synchronisation passes.
/// </summary>
internal sealed class PortalConnections
{
    /// <summary>
    /// Last accepted target per portal; ZDOID.None marks a portal seen as unlinked.
    /// </summary>
    private readonly Dictionary<ZDOID, ZDOID> lastTargets = new();
    /// <summary>
    /// Pairs are directed, and the reversed pair identifies the same link from its other end.
    /// </summary>
    private readonly HashSet<(ZDOID Portal, ZDOID Target)> announced = new();

    public void Clear()
    {
        lastTargets.Clear();
        announced.Clear();
    }

    /// <summary>
    /// Records a portal state and returns true only for a newly confirmed live link.
    /// </summary>
    public bool Observe(ZDOID portal, ZDOID target, bool confirmed, bool loading)
    {
        var known = lastTargets.TryGetValue(portal, out var previous);
        if (known && previous == target)
        {
            return false;
        }

        // Do not let a temporarily unavailable target erase an already-confirmed link.
        if (known && target != ZDOID.None && !confirmed)
        {
            return false;
        }

        // A changed target is a new link and may announce again later.
        if (known && previous != ZDOID.None)
        {
            announced.Remove((portal, previous));
            announced.Remove((previous, portal));
        }

        lastTargets[portal] = target;
        // When the other end has already announced this pair, the link stays silent here.
        if (target == ZDOID.None || announced.Contains((target, portal)))
        {
            return false;
        }

        // During a world snapshot the second end may be processed before its
        // positive link is known. Wait until a later authoritative pass rather
        // than announcing the pair during that synchronisation window.
        if ((!known || loading) &&
            lastTargets.TryGetValue(target, out var counterpart) && counterpart == ZDOID.None)
        {
            return false;
        }

        // The first sighting of a portal only records its state; a chime needs a known portal, a
        // confirmed target and no loading.
        return announced.Add((portal, target)) && known && confirmed && !loading;
    }
}
