/*
 * Checks how AutoSelect orders and filters candidate profiles by ping, protocol preference,
 * availability and duplicates.
 */
namespace Dalveto.Desktop.Core.Tests;

public class AutoSelectTests
{
    [Fact]
    public void Rank_prefers_the_protocol_order_within_the_tie_window_and_puts_unverified_last()
    {
        var ranked = AutoSelect.Rank([
            new("h", "hysteria2", 40), new("v", "vless", 45), new("a", "awg31", 52),
            new("x", "hysteria2", null), new("y", "awg31", null),
        ]);
        // Pings within a 10 ms window are ordered by protocol: awg31, then vless, then hysteria2.
        // At 49 ms awg31 beats vless at 40, but at 50 ms it does not. In the first list, "a" at 52
        // falls outside the window. Unverified entries go last, also in protocol order.
        Assert.Equal(["v", "h", "a", "y", "x"], ranked.Select(c => c.Id));
        Assert.Equal(["a", "v"], AutoSelect.Rank([new("v", "vless", 40), new("a", "awg31", 49)]).Select(c => c.Id));
        Assert.Equal(["v", "a"], AutoSelect.Rank([new("v", "vless", 40), new("a", "awg31", 50)]).Select(c => c.Id));
    }

    [Fact]
    public void Rank_leaves_out_duplicates_unavailable_busy_and_unknown_protocols()
    {
        var ranked = AutoSelect.Rank([
            new("a", "awg31", 30), new("a", "awg31", 5), new("b", "vless", 10, Unavailable: true),
            new("c", "hysteria2", 10, KeyBusy: true), new("d", "openvpn", 1), new("e", "hysteria2", 90),
        ]);
        // A duplicate id keeps its first entry (30 ms, not 5). Unavailable, key-busy and
        // unknown-protocol entries are dropped.
        Assert.Equal([("a", 30L), ("e", 90L)], ranked.Select(c => (c.Id, c.PingMs!.Value)));
        // Attempts leaves out the entry without a ping.
        Assert.Equal(["a", "e"], AutoSelect.Attempts([new("e", "hysteria2", 90), new("a", "awg31", 30), new("f", "vless", null)]).Select(c => c.Id));
        Assert.Null(AutoSelect.Choose([new("b", "vless", 10, Unavailable: true)]));
    }
}
