/*
 * Starts VaultServer as a child dotnet process on a loopback port for one test and kills its
 * process tree on Dispose. The constructor takes the first VaultServer.dll built under the
 * repository and passes --urls plus the caller's settings. It drains the child's output and polls
 * /api/version until a request succeeds. FindRepoRoot walks up from the test binaries to the
 * folder that holds RuneterraVault.sln.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RuneterraVault.Core.Tests;

/// <summary>Runs the stubs/VaultServer stand-in on 127.0.0.1 for one test.</summary>
public sealed class VaultServerHost : IDisposable
{
    private readonly Process _process;

    public VaultServerHost(params string[] settings)
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        // First() throws InvalidOperationException if no VaultServer.dll has been built.
        string dll = Directory.EnumerateFiles(Path.Combine(RepoRoot, "stubs", "VaultServer", "bin"), "VaultServer.dll", SearchOption.AllDirectories).First();
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The caller's settings come after the fixed arguments, so they reach the server as extra
        // configuration overrides.
        foreach (var arg in new[] { dll, "--urls", BaseUrl, "--Logging:LogLevel:Default=Warning" }.Concat(settings))
            psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        // Empty handlers plus BeginOutputReadLine and BeginErrorReadLine keep the redirected pipes
        // drained, so the child cannot stall on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        // Polls every 100 ms. A failed request surfaces as an AggregateException from .Result and
        // is swallowed only while the 30 s deadline remains and the process is alive, after which
        // it propagates.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try
            {
                if (http.GetAsync(BaseUrl + "/api/version").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }
        }
    }

    public string BaseUrl { get; }

    public static string RepoRoot { get; } = FindRepoRoot();

    public static string FreePort()
    {
        // Port 0 asks the OS for any free port. The listener is stopped before returning, so the
        // port is only known to have been free at that moment.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port.ToString();
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RuneterraVault.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        _process.Kill(true);
        _process.Dispose();
    }
}
