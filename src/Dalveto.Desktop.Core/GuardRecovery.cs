using System;
using System.Threading.Tasks;

namespace Dalveto.Desktop.Core;

// Решает по причине и сохранённому снимку, нужно ли закрыть туннели и снять фильтры:
// при завершении работы Windows — всегда, при неизвестной причине — если снимок от
// прежней загрузки или записан на завершении работы Windows.
public static class GuardRecovery
{
    public static GuardRecoveryReason? FromServiceControl(uint code) => code switch
    {
        // Коды управления службой: 1 — остановка, 5 — завершение работы системы
        1u => GuardRecoveryReason.ServiceStop,
        5u => GuardRecoveryReason.WindowsShutdown,
        _ => null,
    };

    public static async Task<bool> Run(GuardRecoveryReason reason, GuardStatus saved,
        string currentBootId, Func<Task> stopTunnels, Action releaseFilters)
    {
        var recover = reason is GuardRecoveryReason.WindowsShutdown ||
            (reason is GuardRecoveryReason.ServiceStart &&
             (saved.IsPreviousBoot(currentBootId) ||
              (saved.Active && saved.Phase is "windows-shutdown")));
        if (!recover) return false;
        await stopTunnels();
        releaseFilters();
        return true;
    }
}
