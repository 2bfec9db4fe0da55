/*
 * Validates VLESS and Hysteria2 share links and turns them into Xray JSON configurations. Parse
 * checks the URI piece by piece, throwing ApiException on anything it rejects, and returns an
 * immutable profile holding the host, port, secret and query pairs. BuildConfiguration then reads
 * those pairs through Value, with the same defaults Parse checked, to fill one outbound, and
 * WrapOutbound adds either a TUN inbound or a local SOCKS inbound around it.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dalveto.Desktop.Core;

public sealed class ProxyProfile
{
    public const string AdapterName = "DALVETO-PROXY";
    /// <summary>
    /// Holds the link's user-info secret: a GUID for VLESS, the auth string for Hysteria2. ToString
    /// leaves it out.
    /// </summary>
    private readonly string identity;
    private readonly Dictionary<string, string> query;
    public string Protocol { get; }
    public string Host { get; }
    public int Port { get; }
    /// <summary>
    /// Falls back from sni to peer to Host.
    /// </summary>
    public string TlsServerName => Value("sni", Value("peer", Host));
    /// <summary>
    /// Brackets hosts containing a colon, so host 2001:db8::1 with port 443 gives
    /// [2001:db8::1]:443.
    /// </summary>
    public string Endpoint => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
    private ProxyProfile(string protocol, string host, int port, string secret, Dictionary<string, string> values)
    {
        Protocol = protocol; Host = host; Port = port; identity = secret; query = values;
    }
    public override string ToString() => "DALVETO " + Protocol + " profile (protected)";
    public static ProxyProfile Parse(string payload, string expectedProtocol)
    {
        if (payload.Length is > 8192 || payload.Any(char.IsControl) || !Uri.TryCreate(payload,UriKind.Absolute,out var uri))
            throw Invalid();
        // hy2 is normalized first, so callers pass "hysteria2" as expectedProtocol for either
        // spelling.
        string scheme=uri.Scheme is "hy2" or "hysteria2"?"hysteria2":uri.Scheme;
        if(scheme!=expectedProtocol || (scheme is not("vless" or "hysteria2")) || string.IsNullOrEmpty(uri.Host) || uri.AbsolutePath is not("" or "/")) throw Invalid();
        // Uri.Port is -1 for these schemes when no port is written, so the default becomes 443.
        int port=uri.Port<0?443:uri.Port; if(port<1||port>65535) throw Invalid();
        // Brackets are trimmed so IPv6 literals parse as addresses; loopback and unspecified
        // addresses are refused.
        string host=uri.IdnHost.Trim('[',']'); if(IPAddress.TryParse(host,out var ip)&&(IPAddress.IsLoopback(ip)||ip.Equals(IPAddress.Any)||ip.Equals(IPAddress.IPv6Any))) throw Invalid();
        string secret=Uri.UnescapeDataString(uri.UserInfo); if(secret.Length is < 1 or > 1024 || secret.Any(char.IsControl)) throw Invalid();
        // Format "D" requires the hyphenated 8-4-4-4-12 form.
        if(scheme=="vless" && !Guid.TryParseExact(secret,"D",out _)) throw Invalid();
        var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var part in uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){
            var kv=part.Split('=',2); string k=Uri.UnescapeDataString(kv[0]); string v=kv.Length==2?Uri.UnescapeDataString(kv[1]):"";
            // The count check runs before TryAdd, so the 33rd pair throws; keys compare
            // case-insensitively, so sni and SNI together count as a duplicate.
            if(values.Count>=32||k.Any(char.IsControl)||v.Any(char.IsControl)||!values.TryAdd(k,v)) throw Invalid();
        }
        var profile=new ProxyProfile(scheme,host,port,secret,values);
        // An unsupported transport gets its own message rather than the generic invalid-link one.
        string type=profile.Value("type","tcp"); if(type is not("tcp"or"raw")) throw new ApiException("Этот транспорт пока не поддерживается внутри DALVETO",false,false);
        // A missing security key takes the expected value and passes; only a different explicit
        // value fails.
        if(profile.Value("security",scheme=="vless"?"reality":"tls")!=(scheme=="vless"?"reality":"tls")) throw Invalid();
        if(profile.Value("allowInsecure","0")=="1"||profile.Value("insecure","0")=="1") throw new ApiException("Профиль отключает проверку сертификата. Для подключения нужен проверяемый TLS",false,false);
        if(scheme=="vless"){
            if(profile.Value("encryption","none")!="none" || profile.Value("flow","") is not(""or"xtls-rprx-vision")) throw Invalid();
            // sid must be 0 to 16 hex digits in pairs, so "abc" fails and "" passes.
            if(!Regex.IsMatch(profile.Value("pbk",""),"^[A-Za-z0-9_-]{43}$") || !Regex.IsMatch(profile.Value("sid",""),"^(?:[a-fA-F0-9]{2}){0,8}$")) throw Invalid();
            if(!Regex.IsMatch(profile.Value("fp","chrome"),"^[a-zA-Z0-9_-]{1,40}$")) throw Invalid();
            if(!profile.Value("spx","/").StartsWith('/') || profile.Value("spx","/").Length>1024) throw Invalid();
        }
        // Accepts a DNS name or an IP literal of at most 253 characters.
        string sni=profile.Value("sni",profile.Value("peer",host)); if(sni.Length>253 || Uri.CheckHostName(sni)==UriHostNameType.Unknown) throw Invalid();
        // Runs for VLESS too. An empty item fails, so "h3," is rejected.
        if(profile.Value("alpn","h3").Split(',').Any(p=>!Regex.IsMatch(p,"^[a-zA-Z0-9./-]{1,24}$"))) throw Invalid();
        if(profile.Value("obfs","").Length>0) throw new ApiException("Обфускация этого профиля Hysteria2 пока не поддерживается",false,false);
        return profile;
    }
    /// <summary>
    /// A key present with an empty value returns "" rather than the fallback.
    /// </summary>
    private string Value(string key,string fallback)=>query.TryGetValue(key,out var v)?v:fallback;
    private static ApiException Invalid()=>new("Некорректная ссылка VLESS/Hysteria2. Обновите профили",false,false);
    /// <summary>
    /// The endpoint address is passed in separately and written in place of Host, while Host still
    /// supplies the default server name. With tun false, a SOCKS inbound listens on socksPort
    /// instead.
    /// </summary>
    public string BuildConfiguration(IPAddress endpoint, bool tun = true, int socksPort = 0)
    {
        string sni=Value("sni",Value("peer",Host));
        JsonObject settings,stream;
        if(Protocol=="vless"){
            settings=new JsonObject{["vnext"]=new JsonArray(new JsonObject{["address"]=endpoint.ToString(),["port"]=Port,["users"]=new JsonArray(new JsonObject{["id"]=identity,["encryption"]="none",["flow"]=Value("flow","")})})};
            stream=new JsonObject{["network"]="tcp",["security"]="reality",["realitySettings"]=new JsonObject{["serverName"]=sni,["fingerprint"]=Value("fp","chrome"),["publicKey"]=Value("pbk",""),["shortId"]=Value("sid",""),["spiderX"]=Value("spx","/")}};
        } else {
            settings=new JsonObject{["version"]=2,["address"]=endpoint.ToString(),["port"]=Port};
            stream=new JsonObject{["network"]="hysteria",["security"]="tls",["hysteriaSettings"]=new JsonObject{["version"]=2,["auth"]=identity},["tlsSettings"]=new JsonObject{["serverName"]=sni,["allowInsecure"]=false,["alpn"]=new JsonArray(Value("alpn","h3").Split(',').Select(x=>JsonValue.Create(x)!).ToArray())}};
        }
        // Hysteria2 is emitted as protocol "hysteria", with version 2 set in both settings and
        // hysteriaSettings.
        var outbound=new JsonObject{["tag"]="proxy",["protocol"]=Protocol=="vless"?"vless":"hysteria",["settings"]=settings,["streamSettings"]=stream};
        return WrapOutbound(outbound,tun,socksPort).ToJsonString();
    }
    public static string BuildAwgConfiguration(string password)
    {
        var outbound=new JsonObject{["tag"]="proxy",["protocol"]="socks",["settings"]=new JsonObject{["servers"]=new JsonArray(new JsonObject{["address"]="127.0.0.1",["port"]=1,["users"]=new JsonArray(new JsonObject{["user"]="dalveto",["pass"]=password})})}};
        return WrapOutbound(outbound,true,0).ToJsonString();
    }
    private static JsonObject WrapOutbound(JsonObject outbound, bool tun = true, int socksPort = 0) => new JsonObject
    {
        ["log"]=new JsonObject{["loglevel"]="none"},
        ["inbounds"]=new JsonArray(tun?new JsonObject{["tag"]="dalveto-tun",["protocol"]="tun",["settings"]=new JsonObject{["name"]=AdapterName,["desc"]="DALVETO Xray",["mtu"]=1280,["gateway"]=new JsonArray("198.18.47.1/30","fd47:5650:4d::1/126"),["dns"]=new JsonArray("1.1.1.1","8.8.8.8"),["autoSystemRoutingTable"]=new JsonArray("0.0.0.0/0","::/0"),["autoOutboundsInterface"]="auto",["autoSystemWfpBlockLeak"]=new JsonArray("dns","misconfigtun")}}
                             :new JsonObject{["tag"]="dalveto-test",["listen"]="127.0.0.1",["port"]=socksPort,["protocol"]="socks",["settings"]=new JsonObject{["auth"]="noauth",["udp"]=true}}),
        ["outbounds"]=new JsonArray(outbound)
    };
}
