/*
 * Runs the licensing server as a child dotnet process for the lifetime of one test class.
 * InitializeAsync reads the server's dll path from assembly metadata and picks a free loopback
 * port. It starts the process listening there and polls the health endpoint until it answers.
 * DisposeAsync kills the process tree. BaseUri is set before the process starts and is what the
 * tests build their clients from.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace TordaVel.Tests.Licensing;

/// <summary>
/// Starts the licensing stand-in (stubs/LicensingServer) on a free 127.0.0.1 port for the tests of
/// one class and stops it afterwards. The test project builds the stand-in and records its dll in
/// the "LicensingServerPath" assembly metadata.
/// </summary>
public sealed class LicensingServerFixture : IAsyncLifetime
{
    private Process? process;

    public Uri BaseUri { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var serverPath = typeof(LicensingServerFixture).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => attribute.Key == "LicensingServerPath")?.Value;
        if (string.IsNullOrWhiteSpace(serverPath) || !File.Exists(serverPath))
        {
            throw new InvalidOperationException($"The built licensing stand-in was not found at '{serverPath}'.");
        }

        var port = FreePort();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        // When the environment provides DOTNET_HOST_PATH, that host runs the server; otherwise
        // "dotnet" is resolved from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(serverPath);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUri.AbsoluteUri.TrimEnd('/'));
        process = Process.Start(start) ?? throw new InvalidOperationException("The licensing stand-in did not start.");
        // Output is redirected and drained with empty handlers so the child cannot block on a full
        // pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var client = new HttpClient();
        // Connection errors are swallowed only while the 30-second deadline holds and the process
        // is alive, and the check is retried every 200 ms. After that, the HttpRequestException
        // escapes and fails the fixture.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var response = await client.GetAsync(new Uri(BaseUri, "api/licensing/health.php"));
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !process.HasExited)
            {
            }

            await Task.Delay(200);
        }
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false })
        {
            // Killing the entire tree also stops any child the host spawned. The wait is capped at
            // five seconds.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }

        process?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A port that was free a moment ago; nothing listens on it once the listener stops.
    /// </summary>
    public static int FreePort()
    {
        // Port 0 lets the OS assign a free port. Stopping the listener releases it, so another
        // process could take it before it is used.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
