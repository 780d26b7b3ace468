/*
 * Keeps per-app secrets on disk. LanvabexStorageFactory returns DpapiStorage on Windows, or
 * FileStorage only when an environment variable names Development or Test, and throws otherwise.
 * Both stores map each key to a sanitized .bin file under a per-app secrets folder.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace TaldaTo;

/// <summary>Factory helpers for constructing <see cref="ILanvabexStorage"/> implementations.</summary>
public static class LanvabexStorageFactory
{
    /// <summary>Storage scope prefix to combine with the consumer's <c>appSlug</c>.</summary>
    public const string ScopePrefix = "TaldaTo";

    /// <summary>
    /// Checked in this order, and the first one holding Development, Test or Testing is enough.
    /// </summary>
    private static readonly string[] EnvironmentVariableNames =
    {
        "TALDATO_ENVIRONMENT",
        "DOTNET_ENVIRONMENT",
        "ASPNETCORE_ENVIRONMENT",
    };

    /// <summary>
    /// Builds a default <see cref="ILanvabexStorage"/> for the current OS.
    /// Windows uses DPAPI-protected files under
    /// <c>%APPDATA%\Lanvabex\&lt;appSlug&gt;\secrets</c>. Non-Windows
    /// requires explicit Development/Test environment configuration to use
    /// plaintext local file storage.
    /// </summary>
    public static ILanvabexStorage CreateDefault(string appSlug)
    {
        // Null or empty slugs throw before any platform check, so the failure is the same on every
        // OS.
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        if (OperatingSystem.IsWindows())
        {
            return new DpapiStorage(appSlug);
        }

        if (IsExplicitDevelopmentOrTestEnvironment())
        {
            return new FileStorage(appSlug);
        }

        throw new PlatformNotSupportedException(
            "TaldaTo default storage is only production-safe on Windows because it uses DPAPI. "
            + "No secure non-Windows storage adapter is available in this package. Pass a secure "
            + "ILanvabexStorage implementation for production non-Windows clients, or set "
            + "TALDATO_ENVIRONMENT, DOTNET_ENVIRONMENT, or ASPNETCORE_ENVIRONMENT to "
            + "Development, Test, or Testing for local dev/test plaintext file storage.");
    }

    /// <summary>
    /// Reads the environment on every call, so changes made at run time take effect on the next
    /// CreateDefault.
    /// </summary>
    internal static bool IsExplicitDevelopmentOrTestEnvironment()
    {
        foreach (var name in EnvironmentVariableNames)
        {
            if (IsDevelopmentOrTest(Environment.GetEnvironmentVariable(name)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matching is exact apart from case: "development" passes, while "Dev", "Staging" or " Test"
    /// with a leading space fail.
    /// </summary>
    private static bool IsDevelopmentOrTest(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Equals("Development", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Test", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Testing", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Windows-only secret store backed by DPAPI under the per-user app data folder.</summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiStorage : ILanvabexStorage
{
    private readonly string scope;
    private readonly string rootDir;
    /// <summary>
    /// The UTF-8 bytes of the scope string act as DPAPI entropy, so a blob decrypts only for the
    /// same Windows user and the same appSlug.
    /// </summary>
    private readonly byte[] entropy;

    public DpapiStorage(string appSlug)
    {
        scope = $"TaldaTo.{appSlug}";
        entropy = Encoding.UTF8.GetBytes(scope);
        rootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvabex", appSlug, "secrets");
        // The folder is created once, here, and set or get calls do not recreate it if it is later
        // deleted.
        Directory.CreateDirectory(rootDir);
    }

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        // A run-time guard alongside the platform attribute; Remove has no such check because it
        // only deletes files.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DpapiStorage requires Windows.");

        // Each write replaces the whole file with a fresh CurrentUser-scoped blob.
        var protectedBytes = ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);
        var path = PathFor(key);
        return File.WriteAllBytesAsync(path, protectedBytes, ct);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DpapiStorage requires Windows.");

        var path = PathFor(key);
        // A missing file and a blob that fails to decrypt both return null, so callers cannot tell
        // them apart.
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        try
        {
            return ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = PathFor(key);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string PathFor(string key)
    {
        // Any character other than a letter, a digit, '_', '-' or '.' becomes '_', so "user@id/1"
        // maps to user_id_1.bin and "a/b" and "a:b" share one file.
        var safe = new string(key.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_').ToArray());
        return Path.Combine(rootDir, $"{safe}.bin");
    }
}

/// <summary>Plain-file fallback for Linux/macOS dev environments. NOT a substitute for keychain — fine for dev / CI.</summary>
internal sealed class FileStorage : ILanvabexStorage
{
    private readonly string rootDir;

    public FileStorage(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // When XDG_DATA_HOME is unset or empty, a share folder under LocalApplicationData is used
        // instead.
        if (string.IsNullOrEmpty(xdg)) xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "share");
        rootDir = Path.Combine(xdg, "Lanvabex", appSlug, "secrets");
        Directory.CreateDirectory(rootDir);
    }

    /// <summary>
    /// Bytes are stored as given, with no encryption, and there are no key or value checks in this
    /// store.
    /// </summary>
    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        var path = PathFor(key);
        return File.WriteAllBytesAsync(path, value, ct);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return null;
        return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        var path = PathFor(key);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string PathFor(string key)
    {
        var safe = new string(key.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_').ToArray());
        return Path.Combine(rootDir, $"{safe}.bin");
    }
}
