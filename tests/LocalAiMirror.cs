/*
 * Serves the byte arrays in Files over HTTP on a loopback port for offline download tests. Each
 * request runs on its own task, is counted in Requests and is shaped by Behaviour; Dispose closes
 * the listener, ending the accept loop and any hanging response.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>A download mirror on a free 127.0.0.1 port serving generated files by name, with switchable faults.</summary>
public sealed class LocalAiMirror : IDisposable
{
    public enum Mode { Serve, FailFirst, Hang, WrongSize }

    readonly HttpListener _listener = new HttpListener();
    readonly CancellationTokenSource _stop = new CancellationTokenSource();
    public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
    public Mode Behaviour = Mode.Serve;
    public int Requests;
    public string BaseUrl { get; }

    public LocalAiMirror()
    {
        // Port 0 makes the OS pick a free port; the probe then releases it so HttpListener can
        // bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        Task.Run(AcceptLoop);
    }

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    async Task Handle(HttpListenerContext context)
    {
        var n = Interlocked.Increment(ref Requests);
        var response = context.Response;
        try
        {
            var name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            // FailFirst fails only request number one, so a retry succeeds; a missing name gives
            // 404 in every mode.
            if (!Files.TryGetValue(name, out var body) || (Behaviour == Mode.FailFirst && n == 1))
            {
                response.StatusCode = body == null ? 404 : 500;
                response.Close();
                return;
            }
            // Zeros one byte longer than the stored file, announced by the Content-Length below.
            if (Behaviour == Mode.WrongSize) body = new byte[body.Length + 1];
            response.ContentLength64 = body.Length;
            if (Behaviour == Mode.Hang)
            {
                await response.OutputStream.WriteAsync(body, 0, body.Length / 2);
                await response.OutputStream.FlushAsync();
                // Waits until Dispose cancels the token; the cancellation then lands in the catch,
                // which aborts the connection.
                await Task.Delay(Timeout.Infinite, _stop.Token);
            }
            await response.OutputStream.WriteAsync(body, 0, body.Length);
            response.Close();
        }
        catch
        {
            response.Abort();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}
