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
