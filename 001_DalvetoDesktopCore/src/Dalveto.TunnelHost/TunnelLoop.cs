using System;

namespace Dalveto.Desktop.Core;

internal sealed class TunnelInterruptedException(string message) : Exception(message);

internal sealed class TunnelHealth
{
    int routeFailures;
    int trafficFailures;
    long lastRx;
    public void Traffic(bool online, bool validated, long rx)
    {
        trafficFailures = online || rx > lastRx ? 0 : trafficFailures + 1;
        lastRx = rx;
        if (validated && trafficFailures >= 3) throw new TunnelInterruptedException("Нет ответа на повторные проверки интернета через VPN.");
    }
}
