using TaldaTo.Stubs;

// The tests change process-wide environment variables (storage folder, environment name, PATH).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaTo.Tests;

internal static class TestStorage
{
    /// <summary>The factory's default storage, in a fresh folder of the test's own.</summary>
    public static ILanvabexStorage Create(string appSlug = "test-app")
    {
        Environment.SetEnvironmentVariable("TALDATO_ENVIRONMENT", "Test");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("taldato-").FullName);
        return LanvabexStorageFactory.CreateDefault(appSlug);
    }
}

internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>
/// One account-service stand-in for the manager tests. The manager's default browser launcher
/// starts xdg-open, which is the stand-in in stubs/, trusting this service's certificate.
/// </summary>
public sealed class AccountServiceFixture : IAsyncLifetime
{
    public AccountService Service { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var certificatePath = Path.Combine(Directory.CreateTempSubdirectory("account-service-").FullName, "cert.pem");
        Service = await StartAsync(certificatePath);
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "xdg-open")))
        {
            stubs = stubs.Parent!;
        }
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", certificatePath);
    }

    public Task DisposeAsync() => Service.DisposeAsync().AsTask();

    public static Task<AccountService> StartAsync(string certificatePath, string? deprecation = null) =>
        AccountService.StartAsync(new AccountServiceSettings("user@example.test", certificatePath, Deprecation: deprecation));

    /// <summary>What an app joins: the manager on its storage, with a client that trusts the stand-in.</summary>
    public static Task<TaldaToManager> CreateManagerAsync(AccountService service, ILanvabexStorage storage, string clientVersion = "1.0.0")
    {
        var config = new LanvabexConfig(service.BaseAddress, service.BaseAddress, "test-app", "test-app", clientVersion, "0.1.0",
            new Uri("http://127.0.0.1:0/"));
        var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == service.Certificate.Thumbprint,
        });
        return TaldaToManager.CreateAsync(config, storage, http);
    }
}
