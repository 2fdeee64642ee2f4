/*
 * Calls PortalConnections.Observe directly with fixed ZDOIDs, one call per sighting of a portal
 * and its target, and checks which calls return true. A confirmed new link is announced once, from
 * whichever end reports it first, and again when a portal is relinked to another confirmed target;
 * ZDOID.None marks an unlinked portal.
 */
using TheSilentZox;
using Xunit;

namespace Tests;

public sealed class PortalConnectionsTests
{
    private static readonly ZDOID A = new(1), B = new(2), C = new(3), None = ZDOID.None;

    [Fact]
    public void ALiveLinkIsAnnouncedOnceFromOneEndAndAgainWhenRelinked()
    {
        var connections = new PortalConnections();
        Assert.False(connections.Observe(A, None, false, true));
        Assert.False(connections.Observe(B, None, false, true));
        Assert.False(connections.Observe(A, B, false, false));
        Assert.True(connections.Observe(A, B, true, false));
        Assert.False(connections.Observe(B, A, true, false));

        // An unconfirmed target leaves the confirmed link in place.
        Assert.False(connections.Observe(A, C, false, false));
        Assert.False(connections.Observe(A, B, true, false));

        Assert.True(connections.Observe(A, C, true, false));

        connections.Clear();
        // After Clear no link is remembered, and this first sighting returns false.
        Assert.False(connections.Observe(A, B, true, false));
    }

    [Fact]
    public void APortalLoadingLinkedToATargetSeenUnlinkedIsAnnouncedOnceWhenTheTargetLinksBack()
    {
        var connections = new PortalConnections();
        Assert.False(connections.Observe(A, None, false, true));
        Assert.False(connections.Observe(B, A, true, true));

        Assert.True(connections.Observe(A, B, true, false));
        Assert.False(connections.Observe(B, A, true, false));
    }
}
