using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LorriRa.Tests;

/// <summary>
/// Starts the LorriRa stand-in (stubs/LorriRaStandIn) on two free loopback ports and stops it
/// after the tests that share it.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    public const string AuthToken = "stand-in-token";
    private readonly Process _process;

    /// <summary>
    /// Property initializers run before the constructor body, so both ports are chosen before the
    /// process starts.
    /// </summary>
    public int HttpPort { get; } = FreePort();
    public int TcpPort { get; } = FreePort();
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";

    public StandInFixture()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // The child receives, in this order, the DLL path, HTTP port, TCP port and token;
        // `ArgumentList` passes each as a separate argument.
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "LorriRaStandIn.dll"), HttpPort.ToString(), TcpPort.ToString(), AuthToken })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                // The call is made synchronous because a constructor cannot await. A connection
                // refused while the server is still starting is retried, but once the 30-second
                // deadline passes the exception escapes and the fixture fails.
                if (http.GetAsync(BaseUrl + "/api/v2/status").GetAwaiter().GetResult().IsSuccessStatusCode)
                    return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
            }
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        _process.Kill();
        // Waiting after `Kill` makes sure the process has exited before its handle is released.
        _process.WaitForExit();
        _process.Dispose();
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the OS choose a port; reading it back and stopping the listener
        // releases it for the child process to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
