using System.Net;
using System.Text.RegularExpressions;

namespace WebHttpClient;

/// <summary>Routes the sniffer's upstream traffic through the proxy the user had before (never back into the sniffer), else direct.</summary>
public sealed class WebSnifferUpstream : IWebProxy
{
    readonly WebProxy proxy;
    readonly bool script;
    int listenerPort;

    public WebSnifferUpstream(UserProxySettings before)
    {
        script = before.AutoConfigUrl.Length > 0;
        var entries = before.Enabled ? before.Server.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0).ToArray() : [];
        var server = entries.FirstOrDefault(e => !e.Contains('=')) ?? entries.Where(e => e.StartsWith("https=", StringComparison.OrdinalIgnoreCase) || e.StartsWith("http=", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Substring(e.IndexOf('=') + 1)).FirstOrDefault();
        var bypass = before.Bypass.Split(';').Select(b => b.Trim()).Where(b => b.Length > 0 && b != "<local>");
        if (server != null) proxy = new WebProxy(server.Contains("://") ? server : "http://" + server, before.Bypass.Contains("<local>"),
            bypass.Select(b => Regex.Escape(b).Replace(@"\*", ".*")).ToArray());
    }

    public string Description => proxy != null ? $"Upstream through the previous proxy {proxy.Address.Authority}."
        : "Direct upstream connections." + (script ? " The proxy auto-config script is not evaluated." : "");

    public ICredentials Credentials { get; set; }

    public void SetListenerPort(int port) => listenerPort = port;

    public Uri GetProxy(Uri destination) => proxy == null || proxy.IsBypassed(destination)
        || proxy.Address.IsLoopback && proxy.Address.Port == listenerPort ? destination : proxy.Address;

    public bool IsBypassed(Uri host) => GetProxy(host) == host;
}
