namespace Dalveto.Desktop.Core;

/// <summary>Публичный кандидат последовательного перебора «Авто».</summary>
/// <param name="Id">Идентификатор ключа пространства.</param>
/// <param name="Protocol">Код протокола профиля.</param>
/// <param name="PingMs">Проверенная задержка; null лишает кандидата сравнения.</param>
/// <param name="Unavailable">Сервер подтвердил, что точного профиля нет.</param>
/// <param name="KeyBusy">Серверная проверка заставляет перейти на другой ключ.</param>
public sealed record AutoCandidate(string Id, string Protocol, long? PingMs,
    bool Unavailable = false, bool KeyBusy = false);

/// <summary>Детерминированный выбор профиля для режима «Авто».</summary>
public static class AutoSelect
{
    /// <summary>Окно в миллисекундах, в котором разница задержек сравнением не является.</summary>
    public const long TieMs = 10;

    /// <summary>Порядок кодов протоколов при равенстве задержек и без проверки.</summary>
    public static readonly string[] Order = ["awg31", "vless", "hysteria2"];
    static int Priority(AutoCandidate candidate)
        => Array.IndexOf(Order, candidate.Protocol);

    /// <summary>Возвращает кандидатов последовательного «Авто» в фиксированном порядке.</summary>
    /// <param name="candidates">
    /// Подключаемые профили со сведениями сервера. Неизвестный код, недоступность
    /// и серверный конфликт ключа исключаются по отдельности; дубль идентификатора
    /// сводится к своей первой записи без влияния на порядок остальных.
    /// </param>
    /// <returns>
    /// Сначала профили с проверенной задержкой: лидер в окне <see cref="TieMs"/>
    /// выбирается по порядку протоколов. Затем профили без проверки в порядке протоколов.
    /// </returns>
    public static IReadOnlyList<AutoCandidate> Rank(IEnumerable<AutoCandidate> candidates)
    {
        // Filtering comes before grouping, so if the first record for an Id is excluded, a later
        // valid record with the same Id is kept.
        var unique = candidates.Where(c => Priority(c) >= 0 && !c.Unavailable && !c.KeyBusy)
            .GroupBy(c => c.Id).Select(g => g.First()).ToList();
        // Negative pings fail this pattern just as null does, so they count as unverified.
        var verified = unique.Where(c => c.PingMs is >= 0).ToList();
        var result = new List<AutoCandidate>(unique.Count);
        while (verified.Count > 0)
        {
            var best = verified.Min(c => c.PingMs!.Value);
            // The window is half-open: with best 40, pings 40 to 49 compete on protocol order and
            // 50 does not. With awg31 48, vless 40 and hysteria2 45 the result is awg31, vless,
            // hysteria2, because best is recomputed on each pass.
            var leader = verified.Where(c => c.PingMs!.Value - best < TieMs)
                .OrderBy(Priority).ThenBy(c => c.PingMs).First();
            result.Add(leader);
            verified.Remove(leader);
        }
        // Null and negative pings end up here, sorted by protocol. OrderBy is stable, so equal
        // protocols keep their input order.
        result.AddRange(unique.Where(c => c.PingMs is not >= 0)
            .OrderBy(Priority));
        return result;
    }

    /// <summary>Кандидат лучшей доступной задержки или порядка при равенстве/неполных сведениях.</summary>
    /// <param name="candidates">Полные сведения о профилях.</param>
    /// <returns>
    /// Выбранный начальный профиль; null означает, что подходящих кандидатов нет.
    /// </returns>
    public static AutoCandidate? Choose(IEnumerable<AutoCandidate> candidates)
        => Rank(candidates).FirstOrDefault();

    /// <summary>Первые два профиля последовательного «Авто» без перебора третьего.</summary>
    /// <param name="candidates">Те же сведения, что принимает <see cref="Rank"/>.</param>
    /// <returns>Сравниваемая проверка и следующая попытка; короткие списки — как есть.</returns>
    public static IReadOnlyList<AutoCandidate> Attempts(IEnumerable<AutoCandidate> candidates)
        => Rank(candidates).Take(2).ToList();
}
