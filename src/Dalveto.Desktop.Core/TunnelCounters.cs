/*
 * Reads key=value status lines, sums every rx_bytes and tx_bytes value, and keeps the largest
 * last_handshake_time_sec.
 */
namespace Dalveto.Desktop.Core;

public sealed record TunnelCounters(long Rx, long Tx, long Handshake)
{
    public static TunnelCounters Parse(IEnumerable<string> lines)
    {
        long rx = 0, tx = 0, handshake = 0;
        foreach (string line in lines)
        {
            string[] parts = line.Split('=', 2);
            if (parts.Length != 2) continue;
            if (parts[0] == "errno" && parts[1] != "0") throw new ApiException("Движок AmneziaWG не вернул состояние туннеля");
            // A nonzero errno aborts, while non-numeric or negative values are skipped instead of
            // failing.
            if (!long.TryParse(parts[1], out long value) || value < 0) continue;
            if (parts[0] == "rx_bytes") rx += value;
            if (parts[0] == "tx_bytes") tx += value;
            if (parts[0] == "last_handshake_time_sec") handshake = Math.Max(handshake, value);
        }
        return new TunnelCounters(rx, tx, handshake);
    }
}
