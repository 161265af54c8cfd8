// Stand-in for the release feed, the maker's server that publishes the latest release
// manifest. It listens on 127.0.0.1 on a free port, serves the JSON a test hands it and answers
// with a redirect where told to; any other path gets 404.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace DiskLens.Stubs;

public sealed class ReleaseFeedStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, (int Status, string Body, string? Location)> _routes = new();
    private readonly Task _loop;

    public ReleaseFeedStub()
    {
        BaseAddress = LoopbackListener.Start(_listener);
        _loop = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    /// <summary>The address to hand the client as its feed.</summary>
    public Uri FeedAddress => new(BaseAddress, "release.json");

    public void Serve(string path, string json) => _routes[path] = (200, json, null);

    public void Redirect(string path, string location) => _routes[path] = (302, "", location);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var response = context.Response;
            var (status, body, location) = _routes.TryGetValue(context.Request.Url!.AbsolutePath, out var route)
                ? route : (404, "", null);
            response.StatusCode = status;
            if (location is not null) response.RedirectLocation = location;
            response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = bytes.Length;
            try
            {
                await response.OutputStream.WriteAsync(bytes);
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException) { response.Abort(); }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
