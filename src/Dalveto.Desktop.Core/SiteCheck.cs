/*
 * Turns user input into a canonical host, decides whether that host goes through the VPN or
 * directly under the current split settings, words that decision for the user, and checks whether
 * the site answers over HTTPS. Route gets its host from NormalizeHost, so all rule comparisons
 * work on lowercase IDN names or canonical IP text. Probe builds its URL from a bare host of that
 * kind. No state is kept between calls, and Timeout is the default deadline Probe falls back to.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Dalveto.Desktop.Core;

// Проверка маршрута сайта и его доступности. Чистая логика; наборы доменов
// сервисов лежат в SplitSettings.Catalog.
//   * NormalizeHost(input) -> string — хост из ввода (URL, домен или IP).
//     Без схемы подставляется https://, допустимы http и https, до 2048
//     символов; пустое / неверное — ApiException.
//   * Route(input, split) -> SiteCheckResult — по правилам выбранного
//     режима. Совпадает сам домен и его поддомены (dns.yandex.com
//     совпадает с yandex.com). Источник — первый совпавший: «Российские
//     сервисы напрямую», диапазоны IP, сервис, свой домен.
//   * Explain(result, split) -> string — человекочитаемая причина.
//   * Probe(handler, host, cancel, timeout?) -> SiteProbeResult — обычный
//     HTTPS-запрос HEAD без авторизации. Любой HTTP-ответ, включая 404,
//     считается ответом.
public sealed record SiteProbeResult(int? Status, long Ms, string? Error)
{
    /// <summary>
    /// Shows status and time when a response came back, otherwise the error text; a result with
    /// neither shows "нет ответа".
    /// </summary>
    public string Text => Status is { } status ? $"ответ {status} за {Ms} мс" : Error ?? "нет ответа";
}

public static class SiteCheck
{
    /// <summary>
    /// Default wait for Probe when no timeout is passed; it also fills the number in the timeout
    /// message.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public static string NormalizeHost(string? input)
    {
        // Length is checked after trimming, so input made only of spaces counts as empty.
        var text = (input ?? "").Trim();
        if (text.Length > 2048 || text.Length == 0)
            throw new ApiException("Введите адрес сайта, например youtube.com");
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))
            throw new ApiException("Не удалось разобрать адрес. Введите домен, например youtube.com");
        // IPv6 hosts lose their brackets so IPAddress can parse them; other hosts take the
        // punycode form, lose a trailing root dot and are lowercased, e.g. "Example.COM." becomes
        // "example.com".
        var host = uri.HostNameType == UriHostNameType.IPv6
            ? uri.Host.Trim('[', ']')
            : uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        // Reprinting through IPAddress gives one text per address, e.g. "::0001" becomes "::1".
        if (IPAddress.TryParse(host, out var ip)) return ip.ToString();
        return SplitSettings.NormalizeDomain(host);
    }

    /// <summary>
    /// A dot boundary is required, so "notyandex.com" does not match "yandex.com"; the comparison
    /// is ordinal, so both sides must already be lowercase.
    /// </summary>
    static bool Matches(string host, string domain)
        => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

    public static SiteCheckResult Route(string input, SplitSettings split)
    {
        var host = NormalizeHost(input);
        // This check comes before Enabled, so these domains go direct even when split tunnelling
        // is off.
        if (split.RussianDirect && RussianDirectRules.Domains.Any(domain => Matches(host, domain)))
            return new SiteCheckResult(host, SiteRoute.Direct, RussianDirectRules.Label);
        // With splitting off, every other host goes through the VPN and has no source.
        if (!split.Enabled) return new SiteCheckResult(host, SiteRoute.Vpn, null);
        string? source = null;
        if (IPAddress.TryParse(host, out var address))
        {
            // Only IP hosts are compared with ranges, and a range that fails to parse is skipped
            // instead of failing the check.
            if (split.IpRules().Any(range => IPNetwork.TryParse(range, out var net) && net.Contains(address)))
                source = "диапазон IP сервиса Claude";
        }
        else
        {
            // Catalog order, not the order of the user's selection, decides which service is named
            // when several match.
            foreach (var preset in SplitSettings.Catalog.Where(p => split.Services.Contains(p.Id)))
            {
                if (ServiceRules.For(preset.Id, preset.Domains).Any(d => Matches(host, d)))
                {
                    source = $"сервис «{preset.Name}»";
                    break;
                }
            }
            // User domains are tried only when no service matched, so a domain listed in both
            // reports the service.
            source ??= split.Domains.FirstOrDefault(d => Matches(host, d)) is { } domain
                ? $"ваш домен {domain}"
                : null;
        }
        var matched = source is not null;
        // Any mode other than "exclude" sends matches through the VPN and the rest direct; e.g. a
        // matched youtube.com in "exclude" mode goes Direct.
        var route = split.Mode == "exclude"
            ? (matched ? SiteRoute.Direct : SiteRoute.Vpn)
            : (matched ? SiteRoute.Vpn : SiteRoute.Direct);
        return new SiteCheckResult(host, route, source);
    }

    public static string Explain(SiteCheckResult result, SplitSettings split)
    {
        // The Russian-direct result is recognised by its label text, so it gets the same wording
        // in every mode.
        if (result.Source == RussianDirectRules.Label)
            return $"{result.Host} — {result.RouteLabel}, действует правило «{result.Source}».";
        return split.Mode switch
        {
            "exclude" when result.Source is not null
                => $"{result.Host} — {result.RouteLabel}: совпадает {result.Source}, а режим «VPN для всего, кроме выбранного».",
            "exclude" => $"{result.Host} — {result.RouteLabel}: не входит в выбранное, а режим «VPN для всего, кроме выбранного».",
            "include" when result.Source is not null
                => $"{result.Host} — {result.RouteLabel}: совпадает {result.Source}, режим «VPN только для выбранного».",
            "include" => $"{result.Host} — {result.RouteLabel}: не входит в выбранные сервисы и домены, режим «VPN только для выбранного».",
            _ => $"{result.Host} — {result.RouteLabel}: режим «Весь трафик через VPN».",
        };
    }

    public static async Task<SiteProbeResult> Probe(HttpMessageHandler handler, string host,
        CancellationToken cancel, TimeSpan? timeout = null)
    {
        // An IPv6 literal must be bracketed inside a URL authority; IPv4 addresses and domain
        // names are used unchanged.
        var authority = IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
            ? "[" + host + "]" : host;
        // The caller keeps ownership of the handler, so disposing this client leaves it usable;
        // the client timeout is turned off because the linked token below enforces the deadline.
        using var http = new HttpClient(handler, disposeHandler: false)
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DALVETO-SiteCheck/1.0");
        // One token carries both the caller's cancel and the deadline, and the catch filter below
        // tells them apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(timeout ?? Timeout);
        var watch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, "https://" + authority + "/");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // Every status code counts as an answer; the time is floored at 1 ms so a very fast
            // reply never shows 0.
            return new((int)response.StatusCode, Math.Max(1, watch.ElapsedMilliseconds), null);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Reached only when the deadline fired; a cancel from the caller is not caught and
            // propagates. E.g. the default 10 s prints as "10".
            return new(null, watch.ElapsedMilliseconds, $"нет ответа за {(timeout ?? Timeout).TotalSeconds:0} с");
        }
        catch (HttpRequestException error)
        {
            // Maps the failure category to a short reason, with a generic text for any other
            // category; exceptions of other types propagate.
            var reason = error.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "имя не найдено в DNS",
                HttpRequestError.SecureConnectionError => "ошибка TLS",
                HttpRequestError.ConnectionError => "соединение не установлено",
                _ => "ошибка соединения",
            };
            return new(null, watch.ElapsedMilliseconds, reason);
        }
    }
}
