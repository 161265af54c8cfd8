using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>
/// Connection handler of the shared-experience client. With no routes it connects straight to the
/// endpoint host. Given route addresses, each attempt names one in TransportRouteHeader and the
/// connection goes to that address while the request keeps the endpoint's host name; a route that
/// worked is tried first from then on.
/// </summary>
public sealed class SharedInitialConnectionRoute : DelegatingHandler
{
    public const string TransportRouteHeader = "X-DiskLens-Transport-Route";
    private static readonly HttpRequestOptionsKey<string> RouteOption = new(TransportRouteHeader);
    private readonly IReadOnlyList<string> _routes;
    private readonly int _port;
    private readonly object _gate = new();
    private string? _preferredRoute;
    private int _nextRoute;

    public SharedInitialConnectionRoute(
        Uri endpoint,
        IReadOnlyList<string>? routes,
        string? routeSource,
        string? dnsHost,
        TimeSpan? connectTimeout,
        IWebProxy? proxy,
        int port,
        SocketsHttpHandler? innerHandler)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        _routes = (routes ?? []).Select(route => ValidateTransportRoute([route]))
            .OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        RouteSource = routeSource;
        DnsHost = dnsHost ?? endpoint.IdnHost;
        _port = port > 0 ? port : endpoint.Port;
        var handler = innerHandler ?? new SocketsHttpHandler();
        if (connectTimeout is { } timeout) handler.ConnectTimeout = timeout;
        if (proxy is not null) { handler.Proxy = proxy; handler.UseProxy = true; }
        if (_routes.Count > 0)
        {
            handler.UseProxy = false;
            handler.ConnectCallback = ConnectAsync;
        }
        InnerHandler = handler;
    }

    public string? RouteSource { get; }
    public string DnsHost { get; }

    /// <summary>The route for the next attempt, or null when the endpoint is reached directly.</summary>
    public string? NextAttemptRoute()
    {
        lock (_gate)
        {
            if (_routes.Count == 0) return null;
            if (_preferredRoute is not null) return _preferredRoute;
            return _routes[_nextRoute++ % _routes.Count];
        }
    }

    /// <summary>A single IP address, or null for anything else.</summary>
    public static string? ValidateTransportRoute(IEnumerable<string> values)
    {
        var list = values.Take(2).ToArray();
        return list.Length == 1 && IPAddress.TryParse(list[0].Trim().Trim('[', ']'), out var address)
            ? address.ToString() : null;
    }

    public void RememberSuccessfulRoute(string route)
    {
        lock (_gate)
        {
            if (_routes.Contains(route, StringComparer.Ordinal)) _preferredRoute = route;
        }
    }

    /// <summary>A route the service reported on its own is kept only when it is a listed one.</summary>
    public void RememberUnlistedSuccessfulRoute(string route) => RememberSuccessfulRoute(route);

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        string? route = null;
        if (request.Headers.TryGetValues(TransportRouteHeader, out var values))
        {
            route = ValidateTransportRoute(values);
            request.Headers.Remove(TransportRouteHeader);
            if (route is not null) request.Options.Set(RouteOption, route);
        }
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The service's echo arrives among the response headers; the client reads it beside the
        // content headers, so it is moved there.
        if (response.Headers.TryGetValues(TransportRouteHeader, out var echoed))
        {
            response.Headers.Remove(TransportRouteHeader);
            response.Content.Headers.TryAddWithoutValidation(TransportRouteHeader, echoed);
        }
        return response;
    }

    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            EndPoint target = context.InitialRequestMessage.Options.TryGetValue(RouteOption, out var route)
                ? new IPEndPoint(IPAddress.Parse(route), _port) : context.DnsEndPoint;
            await socket.ConnectAsync(target, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
