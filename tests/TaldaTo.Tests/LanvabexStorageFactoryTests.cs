/*
 * Checks the round trip of a secret through test storage, and that without any environment name
 * set the default storage factory throws PlatformNotSupportedException.
 */
namespace TaldaTo.Tests;

public class LanvabexStorageFactoryTests
{
    [Fact]
    public async Task TestEnvironmentStorageKeepsAndRemovesASecret()
    {
        var storage = TestStorage.Create();

        await storage.SetSecretAsync("bas.v1", [7, 8]);
        Assert.Equal(new byte[] { 7, 8 }, await storage.GetSecretAsync("bas.v1"));
        await storage.RemoveSecretAsync("bas.v1");
        Assert.Null(await storage.GetSecretAsync("bas.v1"));
    }

    [Fact]
    public void WithoutAnEnvironmentNameThereIsNoDefaultStorage()
    {
        // On Windows the test returns at once and asserts nothing.
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        string[] names = ["TALDATO_ENVIRONMENT", "DOTNET_ENVIRONMENT", "ASPNETCORE_ENVIRONMENT"];
        // The values are saved before clearing, because environment variables belong to the whole
        // process and later tests in it would see the change.
        var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            foreach (var name in names)
            {
                // Setting a variable to null removes it.
                Environment.SetEnvironmentVariable(name, null);
            }
            Assert.Throws<PlatformNotSupportedException>(() => LanvabexStorageFactory.CreateDefault("test-app"));
        }
        finally
        {
            // The finally block restores the saved values even when the assertion fails.
            for (var i = 0; i < names.Length; i++)
            {
                Environment.SetEnvironmentVariable(names[i], saved[i]);
            }
        }
    }
}
