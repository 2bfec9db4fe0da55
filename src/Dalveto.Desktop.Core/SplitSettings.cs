/*
 * Holds a user's split-tunnel choice and writes it into a proxy core's JSON config as inbounds,
 * outbounds, routing rules and DNS servers. The choice is a mode, ids of presets from the built-in
 * catalog, extra EXE names, extra domains and two flags. Apply first calls Validated, which checks
 * limits and returns a normalized copy. DomainRules, ProcessRules and IpRules on that copy expand
 * the chosen preset ids into rule strings. The mode picks which outbound the chosen traffic uses
 * and which one catches everything else. Routing rules and DNS servers are linked by shared tags,
 * so the order in which Apply adds them matters.
 */
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Dalveto.Desktop.Core;
public sealed class SplitSettings
{
    /// <summary>
    /// Preset groups as id plus display title; the last argument of each Catalog entry is one of
    /// these ids.
    /// </summary>
    public static readonly ServiceSection[] Sections =
    [
        new("ai","AI"),new("anime","Аниме"),new("education","Обучение"),new("programming","Программирование"),
        new("messengers","Мессенджеры"),new("music","Музыка"),new("social","Социальные сети"),
        new("tools","Инструменты"),new("video","Видео")
    ];
    /// <summary>
    /// Shared by the STALCRAFT preset and by the include-mode rule in Apply that keeps these
    /// processes direct when the game is not chosen.
    /// </summary>
    static readonly string[] StalcraftProcesses = ["stalcraft.exe", "stalcraftw.exe", "stalzone.exe", "stalzonew.exe"];
    /// <summary>
    /// Each preset holds an id, a display name, a description, domain suffixes, process names and a
    /// section id. Validated accepts only ids found here. DomainRules passes each preset's domains
    /// through ServiceRules.For, so the lists are not necessarily the final rule set. Some domains,
    /// such as github.com, appear in several presets and are merged by Distinct later. The
    /// "russian" preset lists bare top-level labels that NormalizeDomain would reject for lacking a
    /// dot, so such entries can only come in through the catalog.
    /// </summary>
    public static readonly ServicePreset[] Catalog =
    [
        new("openai","ChatGPT / OpenAI","Сайт и приложение",
            ["auth.openai.com","auth0.openai.com","browser-intake-datadoghq.com","cdn.openaimerge.com","cdn.workos.com","challenges.cloudflare.com","chat.com","chatgpt.com","chatgpt.livekit.cloud","chatgpt.site","crixet.com","ct.sendgrid.net","forwarder.workos.com","frontend-apps-multi-region.workos.com","host.livekit.cloud","images.workoscdn.com","intercom.io","intercomcdn.com","js.stripe.com","o33249.ingest.sentry.io","o33249.ingest.us.sentry.io","oaistatic.com","oaistatsig.com","oaiusercontent.com","openai.com","openai.com.cdn.cloudflare.net","openai.org","openai.qualtrics.com","openaiapi-site.azureedge.net","openaiassets.blob.core.windows.net","openaicom-api-bdcpf8c6d2e9atf6.z01.azurefd.net","openaicom.imgix.net","openaicomproductionae4b.blob.core.windows.net","production-openaicom-storage.azureedge.net","rum.browser-intake-datadoghq.com","setup.auth.openai.com","setup.workos.com","sora.com","turn.livekit.cloud","workos.imgix.net","ws.chatgpt.com"],["ChatGPT.exe"],"ai"),
        new("claude","Claude","Сайт, API и плагины Claude Code",
            ["ant.dev","anthropic.com","anthropic.team","antspace.dev","browser-intake-us5-datadoghq.com","cdn.workos.com","challenges.cloudflare.com","chatbotclaude.com","clau.de","claude.ai","claude.app","claude.com","claude.dev","claude.new","claude.site","claudeacademy.com","claudemcpclient.com","claudemcpcontent.com","claudepages.dev","claudestudio.com","claudeusercontent.com","github.com","http-intake.logs.us5.datadoghq.com","images.workoscdn.com","raw.githubusercontent.com","registry.npmjs.org","servd-anthropic-website.b-cdn.net","storage.googleapis.com"],[],"ai"),
        new("gemini","Gemini","Gemini и Antigravity: сайт, CLI, вход и ресурсы Google",
            ["accounts.google.com","accounts.youtube.com","aiplatform.eu.rep.googleapis.com","aiplatform.googleapis.com","aiplatform.mtls.googleapis.com","aiplatform.us.rep.googleapis.com","antigravity.google","antigravity.google.com","apis.google.com","bard.google.com","businessaicode.eu.rep.googleapis.com","businessaicode.googleapis.com","businessaicode.mtls.googleapis.com","businessaicode.us.rep.googleapis.com","cloudcode-pa.googleapis.com","content-autofill.googleapis.com","csp.withgoogle.com","daily-cloudcode-pa.googleapis.com","daily-cloudcode-pa.sandbox.googleapis.com","discoveryengine.googleapis.com","discoveryengine.mtls.googleapis.com","encrypted-tbn0.gstatic.com","encrypted-tbn1.gstatic.com","encrypted-tbn2.gstatic.com","encrypted-tbn3.gstatic.com","eu-discoveryengine.googleapis.com","eu-discoveryengine.mtls.googleapis.com","fonts.googleapis.com","fonts.gstatic.com","geller-pa.googleapis.com","gemini.google","gemini.google.com","gemini.gstatic.com","geminiweb-pa.clients.google.com","geminiweb-pa.clients6.google.com","generativelanguage.googleapis.com","i.ytimg.com","jnn-pa.googleapis.com","lh3.googleusercontent.com","lh5.googleusercontent.com","maps.googleapis.com","maps.gstatic.com","oauth2.googleapis.com","ogads-pa.clients6.google.com","ogs.google.com","optimizationguide-pa.googleapis.com","play.google.com","proactivebackend-pa.googleapis.com","robinfrontend-pa.googleapis.com","ssl.gstatic.com","us-discoveryengine.googleapis.com","us-discoveryengine.mtls.googleapis.com","waa-pa.clients6.google.com","www.google.com","www.googleapis.com","www.gstatic.com","yt3.ggpht.com"],[],"ai"),
        new("antigravity","Google Antigravity","Сайт, CLI, вход и API Google",
            ["accounts.google.com","aiplatform.eu.rep.googleapis.com","aiplatform.googleapis.com","aiplatform.mtls.googleapis.com","aiplatform.us.rep.googleapis.com","antigravity.google","antigravity.google.com","businessaicode.eu.rep.googleapis.com","businessaicode.googleapis.com","businessaicode.mtls.googleapis.com","businessaicode.us.rep.googleapis.com","cloudcode-pa.googleapis.com","daily-cloudcode-pa.googleapis.com","daily-cloudcode-pa.sandbox.googleapis.com","discoveryengine.googleapis.com","discoveryengine.mtls.googleapis.com","eu-discoveryengine.googleapis.com","eu-discoveryengine.mtls.googleapis.com","oauth2.googleapis.com","us-discoveryengine.googleapis.com","us-discoveryengine.mtls.googleapis.com","www.googleapis.com","www.gstatic.com"],[],"ai"),
        new("perplexity","Perplexity","Поиск и чат",["perplexity.ai"],[],"ai"),
        new("deepseek","DeepSeek","Сайт, чат и API",["deepseek.com"],[],"ai"),
        new("grok","Grok","Чат Grok и xAI",["grok.com","x.ai"],[],"ai"),
        new("crunchyroll","Crunchyroll","Сайт аниме-сервиса",["crunchyroll.com","crunchyrollcdn.com"],[],"anime"),
        new("shikimori","Шикимори","Каталог аниме и сообщество",["shikimori.io","shikimori.one","shikimori.me"],[],"anime"),
        new("anilist","AniList","Каталог и списки аниме",["anilist.co"],[],"anime"),
        new("myanimelist","MyAnimeList","Каталог и сообщество",["myanimelist.net"],[],"anime"),
        new("coursera","Coursera","Курсы и обучение",["coursera.org","coursera-apps.org"],[],"education"),
        new("udemy","Udemy","Курсы и медиаматериалы",["udemy.com","udemycdn.com"],[],"education"),
        new("khanacademy","Khan Academy","Уроки и упражнения",["khanacademy.org","kastatic.org","kasandbox.org"],[],"education"),
        new("edx","edX","Онлайн-курсы",["edx.org"],[],"education"),
        new("duolingo","Duolingo","Изучение языков",["duolingo.com","duolingo.cn"],[],"education"),
        new("github","GitHub","Репозитории, файлы и пакеты",["github.com","githubusercontent.com","githubassets.com","ghcr.io"],[],"programming"),
        new("gitlab","GitLab","Репозитории GitLab.com",["gitlab.com","gitlab-static.net"],[],"programming"),
        new("jetbrains","JetBrains","Сайты, Toolbox, аккаунт, плагины и AI JetBrains",["jetbrains.com","jetbrains.net","jetbrains.ai","intellij.net","jb.gg","toolbox.app"],[],"programming"),
        new("stackoverflow","Stack Overflow","Вопросы и ответы разработчиков",["stackoverflow.com","stackexchange.com","sstatic.net"],[],"programming"),
        new("docker","Docker","Docker Hub и реестр образов",["docker.com","docker.io"],[],"programming"),
        new("npm","npm","Сайт и реестр пакетов",["npmjs.com","npmjs.org"],[],"programming"),
        new("discord","Discord","Сайт и приложение, включая голос по UDP",
            ["discord.com","discord.gg","discordapp.com","discordapp.net","discord.media"],
            ["Discord.exe","DiscordCanary.exe","DiscordPTB.exe"],"messengers"),
        new("telegram","Telegram","Сайты и Telegram Desktop","telegram.org t.me telegra.ph telegram.me".Split(' '),
            ["Telegram.exe"],"messengers"),
        new("whatsapp","WhatsApp","Сайт и приложение","whatsapp.com whatsapp.net".Split(' '),["WhatsApp.exe"],"messengers"),
        new("signal","Signal","Сайт и Signal Desktop","signal.org signal.art".Split(' '),["Signal.exe"],"messengers"),
        new("zoom","Zoom","Сайт и приложение Zoom","zoom.us zoom.com zoomcdn.net".Split(' '),["Zoom.exe"],"messengers"),
        new("spotify","Spotify","Сайт, музыка и приложение","spotify.com scdn.co spotifycdn.com".Split(' '),["Spotify.exe"],"music"),
        new("soundcloud","SoundCloud","Музыка и аудиодомены","soundcloud.com sndcdn.com".Split(' '),[],"music"),
        new("deezer","Deezer","Музыкальный сервис","deezer.com dzcdn.net".Split(' '),[],"music"),
        new("youtubemusic","YouTube Music","Музыка; медиадомены общие с YouTube",
            "music.youtube.com googlevideo.com ytimg.com youtubei.googleapis.com".Split(' '),[],"music"),
        new("instagram","Instagram","Сайт и медиадомены","instagram.com cdninstagram.com".Split(' '),[],"social"),
        new("facebook","Facebook","Сайт и медиадомены Meta","facebook.com facebook.net fbcdn.net fb.com".Split(' '),[],"social"),
        new("x","X","Сайт и медиа X / Twitter","x.com twitter.com twimg.com t.co".Split(' '),[],"social"),
        new("reddit","Reddit","Сообщества и медиа","reddit.com redd.it redditstatic.com redditmedia.com".Split(' '),[],"social"),
        new("tiktok","TikTok","Сайт и медиадомены","tiktok.com tiktokcdn.com tiktokv.com".Split(' '),[],"social"),
        new("vk","ВКонтакте","Социальная сеть и медиа","vk.com vk.ru vkuseraudio.net vkuserlive.net userapi.com".Split(' '),[],"social"),
        new("battlenet","Battle.net","Лаунчер, вход и загрузки Blizzard; игровые EXE добавляются отдельно",
            ["battle.net","battlenet.com","blizzard.com","blizzard.net","blzstatic.com","blz-contentstack.com"],
            ["Battle.net.exe","Battle.net Helper.exe","Agent.exe"],"tools"),
        new("steam","Steam","Клиент, магазин и загрузки","steampowered.com steamcommunity.com steamstatic.com steamcontent.com".Split(' '),
            ["steam.exe","steamwebhelper.exe"],"tools"),
        new("russian","Сайты .ru и .рф","По доменам; приложения целиком не включаются",["ru","xn--p1ai"],[],"tools"),
        new("notion","Notion","Заметки и рабочие пространства","notion.so notion.com notion.site".Split(' '),[],"tools"),
        new("dropbox","Dropbox","Файлы и облачное хранилище","dropbox.com dropboxapi.com dropboxusercontent.com dropboxstatic.com".Split(' '),[],"tools"),
        new("speedtest","Speedtest","Сайт Ookla; серверы замера могут иметь другие домены","speedtest.net ooklaserver.net".Split(' '),[],"tools"),
        new("stalcraft","STALCRAFT","Игровой процесс и сервисы EXBO",["stalcraft.net","stalzone.com","exbo.net"],StalcraftProcesses,"tools"),
        new("youtube","YouTube","Видео и служебные домены","youtube.com youtu.be googlevideo.com ytimg.com youtubei.googleapis.com".Split(' '),[],"video"),
        new("twitch","Twitch","Трансляции и сайт","twitch.tv ttvnw.net jtvnw.net twitchcdn.net".Split(' '),[],"video"),
        new("netflix","Netflix","Сайт и медиадомены","netflix.com nflxvideo.net nflximg.net nflximg.com nflxso.net nflxext.com".Split(' '),[],"video"),
        new("vimeo","Vimeo","Сайт и видео","vimeo.com vimeocdn.com".Split(' '),[],"video"),
        new("rutube","RUTUBE","Сайт и медиадомены","rutube.ru rtbcdn.ru".Split(' '),[],"video")
    ];
    /// <summary>
    /// Validated accepts "all", "exclude" or "include". "all" sends everything through the VPN and
    /// turns off the chosen lists. "exclude" sends the chosen traffic direct. "include" sends only
    /// the chosen traffic through the proxy.
    /// </summary>
    public string Mode { get; set; } = "all";
    public string[] Services { get; set; } = [];
    public string[] Applications { get; set; } = [];
    public string[] Domains { get; set; } = [];
    /// <summary>
    /// Apply does not read this flag; Validated only carries it into the copy.
    /// </summary>
    public bool KillSwitch { get; set; } = true;
    /// <summary>
    /// When true, Apply adds direct rules for RussianDirectRules.Domains even in "all" mode.
    /// </summary>
    public bool RussianDirect { get; set; } = true;
    public bool Enabled => Mode != "all";
    /// <summary>
    /// When false, the mode is "all" and Russian domains are not split, so Apply returns without
    /// touching the config.
    /// </summary>
    public bool RequiresProxyRouting => Enabled || RussianDirect;
    /// <summary>
    /// Returns a new normalized instance and leaves this one unchanged; every rejection throws
    /// ApiException. The count limits are checked before duplicates are removed, so repeated
    /// entries still count toward 32 applications or 24 domains.
    /// </summary>
    public SplitSettings Validated()
    {
        if (Mode is not ("all" or "exclude" or "include") || Services is null || Applications is null || Domains is null ||
            Services.Length > Catalog.Length || Applications.Length > 32 || Domains.Length > 24)
            throw new ApiException("Некорректные правила раздельного туннеля");
        // Ids match catalog ids exactly and case-sensitively.
        if (Services.Any(s => !Catalog.Any(p => p.Id == s))) throw new ApiException("Неизвестный набор сервисов");
        // Принимаются только отдельные исполняемые файлы, без пути, списков и шаблонов.
        if (Applications.Any(s => s is null || !Regex.IsMatch(s, @"^[\p{L}\p{N}_.() -]{1,96}\.exe$", RegexOptions.IgnoreCase)))
            throw new ApiException("Выберите EXE-файл приложения. Пути, команды и шаблоны в правилах не допускаются");
        // Services are deduplicated case-sensitively. Applications are deduplicated ignoring case,
        // keeping the first spelling. Domains are normalized before deduplication, so
        // "Example.com." and "example.com" collapse into one.
        var valid = new SplitSettings { Mode = Mode, KillSwitch = KillSwitch, RussianDirect = RussianDirect,
            Services = Services.Distinct().ToArray(), Applications = Applications.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Domains = Domains.Select(NormalizeDomain).Distinct().ToArray() };
        // "all" may keep empty lists, but an enabled mode with nothing chosen would route nothing
        // specially and is rejected.
        if (valid.Enabled && valid.Services.Length + valid.Applications.Length + valid.Domains.Length == 0)
            throw new ApiException("Выберите хотя бы один сервис, приложение или домен");
        // The cap is on the character length of the serialized normalized copy, not on its byte
        // size.
        if (JsonSerializer.Serialize(valid).Length > 12_000) throw new ApiException("Слишком большой список правил");
        return valid;
    }
    /// <summary>
    /// Trims spaces, trailing dots and leading '*' or '.' characters, so "*.example.com." becomes
    /// "example.com". It then converts Unicode labels to ASCII punycode and lowercases the result.
    /// Null is treated as empty. Any input the IDN mapper refuses becomes an ApiException.
    /// </summary>
    public static string NormalizeDomain(string value)
    {
        string d; try { d = new IdnMapping().GetAscii((value ?? "").Trim().TrimEnd('.').TrimStart('*', '.')).ToLowerInvariant(); }
        catch (ArgumentException) { throw new ApiException("Некорректный домен в правилах"); }
        if (d.Length is < 3 or > 253 || !d.Contains('.') || Uri.CheckHostName(d) != UriHostNameType.Dns ||
            IPAddress.TryParse(d, out _) || d.Split('.').Any(p => p.Length is < 1 or > 63 || p.StartsWith('-') || p.EndsWith('-')))
            throw new ApiException("Введите домен без https://, пути и порта");
        return d;
    }
    /// <summary>
    /// Goes through chosen presets in catalog order, expands them via ServiceRules.For and appends
    /// the custom domains. After removing duplicates, each entry gets the "domain:" prefix, which
    /// in the core's rule syntax matches the domain and its subdomains.
    /// </summary>
    public string[] DomainRules() => Catalog.Where(p => Services.Contains(p.Id))
        .SelectMany(p => ServiceRules.For(p.Id, p.Domains)).Concat(Domains).Distinct().Select(d => "domain:" + d).ToArray();
    /// <summary>
    /// Preset process names come first, then custom EXE names; duplicates that differ only in case
    /// are dropped.
    /// </summary>
    public string[] ProcessRules() => Catalog.Where(p => Services.Contains(p.Id)).SelectMany(p => p.Processes)
        .Concat(Applications).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    // Известные IP-префиксы для сервисов, чьи домены нельзя надёжно сопоставить через SNI/fakedns
    // (например Claude Code подключается напрямую по IP Anthropic минуя VPN-режим).
    public string[] IpRules() => Services.Contains("claude")
        ? new[] { "160.79.104.0/23", "153.61.224.0/22", "2607:6bc0::/48" }
        : Array.Empty<string>();
    /// <summary>
    /// Any mode other than the two named ones shows the all-traffic text.
    /// </summary>
    public string Summary => Mode switch
    {
        "exclude" => "VPN для всего, кроме выбранного",
        "include" => "VPN только для выбранного",
        _ => "Весь трафик через VPN"
    };
    /// <summary>
    /// Changes config in place. It expects an "inbounds" array whose first element is the TUN
    /// inbound, and an "outbounds" array; the rules refer to existing tags "proxy" and
    /// "dalveto-tun". A missing array throws on the casts below.
    /// </summary>
    public void Apply(JsonObject config, int probePort, string probePassword)
    {
        var s = Validated(); if (!s.RequiresProxyRouting) return;
        // exclude: chosen → direct, rest → proxy; include: chosen → proxy, rest → direct; all:
        // both proxy.
        var selectedTag = Mode == "exclude" ? "direct" : "proxy";
        var defaultTag = Mode == "include" ? "direct" : "proxy";
        var inbounds = (JsonArray)config["inbounds"]!; var tun = inbounds[0]!;
        // Sniffing recovers the domain from fake-DNS, HTTP, TLS or QUIC so domain rules can match.
        // routeOnly uses it just for routing and keeps the original destination address.
        tun["sniffing"] = new JsonObject { ["enabled"] = true,
            ["destOverride"] = new JsonArray("fakedns", "http", "tls", "quic"), ["routeOnly"] = true };
        // fakedns нужен не только для явных доменных правил, но и для участков, где
        // по умолчанию используется основной VPN: так домен восстанавливается и после
        // предварительного DNS-запроса libc вместо пришедшего с DNS fake-IP.
        config["fakedns"] = new JsonArray(new JsonObject { ["ipPool"] = "198.19.0.0/16", ["poolSize"] = 8192 });
        // A local password-protected SOCKS inbound with UDP off. The first routing rule always
        // sends its traffic to "proxy", whatever the mode.
        inbounds.Add(new JsonObject { ["tag"] = "dalveto-probe", ["listen"] = "127.0.0.1", ["port"] = probePort,
            ["protocol"] = "socks", ["settings"] = new JsonObject { ["auth"] = "password",
                ["accounts"] = new JsonArray(new JsonObject { ["user"] = "dalveto", ["pass"] = probePassword }), ["udp"] = false } });
        var outbounds = (JsonArray)config["outbounds"]!;
        // IPv4-only resolution here matches the IPv4 query strategy of the DNS block below.
        outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom",
            ["settings"] = new JsonObject { ["domainStrategy"] = "UseIPv4" } });
        // Receives DNS queries sent to port 53 from the TUN inbound and passes them to the core's
        // DNS module.
        outbounds.Add(new JsonObject { ["tag"] = "dalveto-dns-out", ["protocol"] = "dns",
            ["settings"] = new JsonObject { ["address"] = "1.1.1.1", ["port"] = 53 } });
        // Routing stops at the first match, so these four come first. Probe traffic and TUN DNS
        // queries never reach process or domain rules. The other two inbound tags are DNS server
        // tags: lookups made by the selected or default resolver leave through the same outbound
        // as the traffic they serve.
        var ruleItems = new JsonNode[]
        {
            new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("dalveto-probe"), ["outboundTag"] = "proxy" },
            new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("dalveto-tun"), ["port"] = "53",
                ["outboundTag"] = "dalveto-dns-out" },
            new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("dalveto-dns-selected"), ["outboundTag"] = selectedTag },
            new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("dalveto-dns-default"), ["outboundTag"] = defaultTag }
        };
        var routingRules = new JsonArray(ruleItems);
        // Empty when RussianDirect is off, and then no direct DNS server or direct domain rule is
        // added.
        var directDomains = s.RussianDirect
            ? RussianDirectRules.Domains.Select(d => "domain:" + d).ToArray()
            : [];
        if (directDomains.Length > 0)
        {
            // Lookups made by the "dalveto-dns-direct" resolver go out directly.
            routingRules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("dalveto-dns-direct"),
                ["outboundTag"] = "direct" });
            // Added before process and chosen-domain rules, so Russian domains stay direct even
            // when a chosen app or chosen domain list would route them elsewhere.
            routingRules.Add(new JsonObject { ["type"] = "field", ["domain"] = Strings(directDomains), ["outboundTag"] = "direct" });
        }
        // In "all" mode only the Russian direct rules apply, so the chosen lists are left empty.
        var processes = s.Enabled ? s.ProcessRules() : [];
        var selectedDomains = s.Enabled ? s.DomainRules() : [];
        // Process rules come before domain rules, so a chosen app's traffic follows selectedTag
        // for any non-Russian destination.
        if (processes.Length > 0)
            routingRules.Add(new JsonObject { ["type"] = "field", ["process"] = Strings(processes), ["outboundTag"] = selectedTag });
        // В режиме «только выбранное» стандартные процессы игры остаются обычным интернетом,
        // если сама игра не выбрана.
        if (Mode == "include" && !Services.Contains("stalcraft"))
            routingRules.Add(new JsonObject { ["type"] = "field",
                ["process"] = Strings(StalcraftProcesses), ["outboundTag"] = "direct" });
        // Added after the process rules, so a domain here does not override a process match above.
        if (selectedDomains.Length > 0)
            routingRules.Add(new JsonObject { ["type"] = "field", ["domain"] = Strings(selectedDomains),
                ["outboundTag"] = selectedTag });

        // IP-только сервисы: для них в selected-режиме принудительно маршрутизируем подсеть
        // в selectedTag, чтобы прямые обращения к адресам (например Claude Code) шли через
        // VPN даже без доменного matching. В default-режиме этот обход не нужен.
        var ipRules = s.Enabled ? s.IpRules() : [];
        // Only the Claude preset yields IP ranges; in "all" mode the list stays empty.
        if (ipRules.Length > 0)
            routingRules.Add(new JsonObject { ["type"] = "field", ["ip"] = Strings(ipRules), ["outboundTag"] = selectedTag });

        // The catch-all: anything left unmatched, TCP or UDP, goes to defaultTag, which is direct
        // only in include mode.
        routingRules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = defaultTag });
        // AsIs makes the core match rules on the sniffed or requested domain without resolving it
        // first for IP rules.
        config["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = routingRules };

        // Servers are added in order: fake DNS first, then real resolvers limited to each domain
        // list, then the unscoped default. skipFallback keeps a scoped server from answering names
        // outside its list.
        var dnsServers = new JsonArray();
        // For example, with RussianDirect on and GitHub excluded, this holds each Russian and
        // GitHub rule once, and all of them get fake addresses.
        var fakeDnsDomains = directDomains.Concat(selectedDomains).Distinct().ToArray();
        if (fakeDnsDomains.Length > 0)
            dnsServers.Add(new JsonObject { ["address"] = "fakedns", ["domains"] = Strings(fakeDnsDomains), ["skipFallback"] = true });
        // finalQuery, with the tag matching the direct routing rule, makes this lookup leave
        // directly instead of through the tunnel.
        if (directDomains.Length > 0)
            dnsServers.Add(new JsonObject { ["address"] = "1.1.1.1", ["domains"] = Strings(directDomains),
                ["skipFallback"] = true, ["finalQuery"] = true, ["tag"] = "dalveto-dns-direct" });
        // Its tag matches the selected routing rule, so the lookup follows the same outbound as
        // the chosen traffic.
        if (selectedDomains.Length > 0)
            dnsServers.Add(new JsonObject { ["address"] = "1.1.1.1", ["domains"] = Strings(selectedDomains),
                ["skipFallback"] = true, ["finalQuery"] = true, ["tag"] = "dalveto-dns-selected" });
        // The only resolver without a domain list; its tag sends its lookups through defaultTag.
        dnsServers.Add(new JsonObject { ["address"] = "1.1.1.1", ["tag"] = "dalveto-dns-default" });
        config["dns"] = new JsonObject { ["servers"] = dnsServers, ["queryStrategy"] = "UseIPv4" };
    }

    /// <summary>
    /// Builds a JSON array of string values from any sequence, used for every rule and server list
    /// above.
    /// </summary>
    static JsonArray Strings(IEnumerable<string> values) => new(values.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray());
}
