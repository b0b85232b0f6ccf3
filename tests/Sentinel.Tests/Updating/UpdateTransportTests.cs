using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Sentinel.Core.Updating;

namespace Sentinel.Tests.Updating;

public sealed class UpdateTransportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-update-").FullName;
    private readonly LocalHttps _server = new();
    private readonly ECDsa _signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _package = Package("nouvelle version");
    private readonly byte[] _altered;
    private readonly Host _host = new();

    public UpdateTransportTests()
    {
        // Same length as the release, another digest.
        _altered = (byte[])_package.Clone();
        _altered[^1] ^= 1;
    }

    public void Dispose()
    {
        _server.Dispose();
        _signing.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task A_signed_release_is_fetched_staged_once_and_applied_from_its_checkpoint()
    {
        var verified = await Transport().FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow);
        Assert.True(verified.ManifestValid);
        Assert.True(SentinelUpdatePolicy.Evaluate("1.1.0", verified.Manifest!).IsUpdateAvailable);

        var staging = Path.Combine(_dir, "Staging");
        var staged = await Transport().DownloadInstallerToStagingAsync(verified, staging);
        var again = await Transport().DownloadInstallerToStagingAsync(verified, staging);
        // The second call finds the verified file in place and asks the server for nothing.
        Assert.Equal((false, true, 2), (staged.ReusedExistingFile, again.ReusedExistingFile, _server.Requests));

        var (checkpoint, path) = Checkpoint(staged.FilePath, SentinelUpdateCheckpointStatus.Started, "ancienne version");
        var result = await Engine().RunAsync(Load(path), path, relaunchApp: true);

        Assert.Equal((true, SentinelUpdateCheckpointStatus.Success), (result.Success, result.FinalStatus));
        Assert.Equal("nouvelle version", File.ReadAllText(Path.Combine(checkpoint.AppInstallDir, "Sentinel.exe")));
        Assert.Equal(["stop Sentinel", "start Sentinel", "launch Sentinel.exe"], _host.Calls);
        Assert.Equal(SentinelUpdateCheckpointStatus.Success, Load(path).Status);
        Assert.False(Directory.Exists(checkpoint.BackupAppDir));
    }

    [Fact]
    public async Task A_foreign_signature_or_altered_package_is_refused_and_an_interrupted_update_is_rolled_back()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = await Transport(other).FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow);
        Assert.Equal((false, "Update signature rejected."), (forged.CryptographicallyValid, forged.Error));
        await Assert.ThrowsAsync<SentinelUpdateTransportException>(() => Transport().DownloadInstallerToStagingAsync(forged, _dir));

        var verified = await Transport().FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow);
        _server.Bodies["/EldeVo-Sentinel.zip"] = _altered;
        var staging = Path.Combine(_dir, "Staging");
        Assert.Contains("SHA-256", (await Assert.ThrowsAsync<SentinelUpdateTransportException>(
            () => Transport().DownloadInstallerToStagingAsync(verified, staging))).Message);
        Assert.Empty(Directory.GetFiles(staging));

        // A package changed after its check stops the run before the service is touched.
        var swapped = Path.Combine(_dir, "swapped.zip");
        File.WriteAllBytes(swapped, _altered);
        var (_, refusedPath) = Checkpoint(swapped, SentinelUpdateCheckpointStatus.Started, "ancienne version");
        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, (await Engine().RunAsync(Load(refusedPath), refusedPath, false)).FinalStatus);
        Assert.Empty(_host.Calls);

        // Interrupted after the backup, half replaced: the backup comes back and the service restarts.
        var (interrupted, path) = Checkpoint(swapped, SentinelUpdateCheckpointStatus.BackedUp, "à moitié remplacée");
        Directory.CreateDirectory(interrupted.BackupAppDir);
        File.WriteAllText(Path.Combine(interrupted.BackupAppDir, "Sentinel.exe"), "ancienne version");
        Directory.CreateDirectory(interrupted.BackupServiceDir);
        var result = await Engine().RecoverAsync(Load(path), path);
        Assert.Equal((false, SentinelUpdateCheckpointStatus.RolledBack), (result.Success, result.FinalStatus));
        Assert.Equal("ancienne version", File.ReadAllText(Path.Combine(interrupted.AppInstallDir, "Sentinel.exe")));
        Assert.Equal(["stop Sentinel", "start Sentinel"], _host.Calls);
    }

    [Fact]
    public async Task An_update_interrupted_after_the_service_stop_restarts_the_service()
    {
        var (_, path) = Checkpoint(Path.Combine(_dir, "absent.zip"), SentinelUpdateCheckpointStatus.ServicesStopped, "ancienne version");
        _host.Stop("Sentinel", TimeSpan.Zero);
        _host.Calls.Clear();

        var result = await Engine().RecoverAsync(Load(path), path);

        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, result.FinalStatus);
        Assert.Equal(["start Sentinel"], _host.Calls);
    }

    private static SentinelUpdateCheckpoint Load(string path) =>
        SentinelUpdateCheckpointStore.TryLoad(path, out var checkpoint) ? checkpoint! : throw new InvalidDataException(path);

    /// <summary>Installed folders holding <paramref name="installed"/>, and a saved checkpoint for the release's digest.</summary>
    private (SentinelUpdateCheckpoint Checkpoint, string Path) Checkpoint(string package, SentinelUpdateCheckpointStatus status, string installed)
    {
        var root = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(root, "Backups", Guid.NewGuid().ToString("N"));
        var checkpoint = new SentinelUpdateCheckpoint(status, "1.1.0", "1.2.0", package, _package.Length,
            Convert.ToHexString(SHA256.HashData(_package)), "Sentinel",
            Path.Combine(root, "App"), Path.Combine(root, "Service"), backup + "-app", backup + "-service", "Sentinel.exe");
        foreach (var folder in new[] { checkpoint.AppInstallDir, checkpoint.ServiceInstallDir })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Sentinel.exe"), installed);
        }

        var path = Path.Combine(root, "checkpoint.json");
        SentinelUpdateCheckpointStore.Save(path, checkpoint);
        return (checkpoint, path);
    }

    private SentinelUpdateBootstrapperEngine Engine() => new(_host, _host, retryPolicy: new(1, TimeSpan.Zero, TimeSpan.Zero));

    private SentinelUpdateManifestVerifier Verifier() => new("cle-1", _signing.ExportSubjectPublicKeyInfoPem(), ["127.0.0.1"]);

    /// <summary>The transport against the local server, which serves the release signed with <paramref name="key"/>.</summary>
    private SentinelUpdateTransport Transport(ECDsa? key = null)
    {
        var manifest = new SentinelUpdateManifest(2, "eldevo-sentinel", "stable", "1.2.0", DateTimeOffset.UtcNow.AddMinutes(-1),
            _server.Uri("/EldeVo-Sentinel.zip").ToString(), Convert.ToHexString(SHA256.HashData(_package)), _package.Length, "1.2.0", "1.2.0");
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonSerializerOptions.Web);
        var signature = (key ?? _signing).SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        _server.Bodies["/manifest"] = JsonSerializer.SerializeToUtf8Bytes(
            new SentinelSignedUpdateEnvelope("cle-1", Convert.ToBase64String(payload), Convert.ToBase64String(signature)), JsonSerializerOptions.Web);
        _server.Bodies.TryAdd("/EldeVo-Sentinel.zip", _package);
        return new SentinelUpdateTransport(_server.Client(), _server.Uri("/manifest"), ["127.0.0.1"], ["127.0.0.1"]);
    }

    /// <summary>A release zip: app/ and service/ each holding Sentinel.exe with the given text.</summary>
    private static byte[] Package(string content)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var folder in new[] { "app", "service" })
                using (var writer = new StreamWriter(zip.CreateEntry(folder + "/Sentinel.exe").Open()))
                    writer.Write(content);
        return stream.ToArray();
    }

    /// <summary>The service manager and the app launcher, as calls written down.</summary>
    private sealed class Host : ISentinelUpdateServiceController, ISentinelUpdateProcessLauncher
    {
        private bool _running = true;

        public List<string> Calls { get; } = [];

        public bool IsRunning(string serviceName) => _running;

        public void Stop(string serviceName, TimeSpan timeout)
        {
            Calls.Add("stop " + serviceName);
            _running = false;
        }

        public void Start(string serviceName, TimeSpan timeout)
        {
            Calls.Add("start " + serviceName);
            _running = true;
        }

        public bool TryStart(string exePath)
        {
            Calls.Add("launch " + Path.GetFileName(exePath));
            return true;
        }
    }

    /// <summary>
    /// HTTPS on 127.0.0.1 with a self-signed certificate: one GET per connection, answered from
    /// <see cref="Bodies"/> by path (404 otherwise); <see cref="Requests"/> counts them.
    /// </summary>
    private sealed class LocalHttps : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate;

        public LocalHttps()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            _certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public Dictionary<string, byte[]> Bodies { get; } = [];

        public int Requests { get; private set; }

        public Uri Uri(string path) => new($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}");

        public HttpClient Client() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

        public void Dispose()
        {
            _listener.Stop();
            _certificate.Dispose();
        }

        private async Task ServeAsync()
        {
            try
            {
                while (true)
                {
                    using var connection = await _listener.AcceptTcpClientAsync();
                    await using var tls = new SslStream(connection.GetStream());
                    await tls.AuthenticateAsServerAsync(_certificate);
                    using var reader = new StreamReader(tls, leaveOpen: true);
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                    {
                    }

                    Requests++;
                    var found = Bodies.TryGetValue(path, out var body);
                    await tls.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(body ?? []);
                }
            }
            catch (Exception exception) when (exception is ObjectDisposedException or SocketException)
            {
            }
        }
    }
}
