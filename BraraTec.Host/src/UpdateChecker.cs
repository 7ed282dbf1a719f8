/*
 * Decides whether a release newer than the running build is published, by asking the GitHub
 * releases API for the latest release and comparing versions with ReleaseVersion, a
 * semantic-version parser and ordering. CheckAsync first reads a JSON cache file. A fresh entry is
 * returned without any request; otherwise the response is reduced by ParseRelease and SelectAsset
 * to an UpdateCacheEntry, written back to the cache and turned into UpdateInfo by CreateInfo.
 * Request, parse and cache failures fall back to any cached entry, fresh or stale, and report an
 * error only when there is none. UpdateCheckOptions carries the force flag, cache settings,
 * timeout and API address.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>Parsed semantic version used to order release tags.</summary>
public readonly struct ReleaseVersion : IComparable<ReleaseVersion>, IEquatable<ReleaseVersion>
{
    /// <summary>
    /// Null means a release build; TryParse never stores an empty string here.
    /// </summary>
    private readonly string? _prerelease;

    private ReleaseVersion(int major, int minor, int patch, string? prerelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        _prerelease = prerelease;
    }

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    public string? Prerelease => _prerelease;

    public bool IsPrerelease => !string.IsNullOrEmpty(_prerelease);

    /// <summary>Parses `v1.2`, `v1.2.3`, and SemVer prerelease suffixes with the standard precedence rules.</summary>
    public static bool TryParse(string? text, out ReleaseVersion version)
    {
        // On every false return the out value stays default: 0.0.0 with no prerelease.
        version = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Example: " v1.2.3-beta.2+build.5 " trims, drops the v and the metadata, and yields 1.2.3
        // with prerelease "beta.2".
        string value = text.Trim();
        // Only one leading v or V is removed.
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }

        // Build metadata after '+' is dropped and takes no part in ordering or equality; cutting
        // it first keeps a hyphen inside the metadata from being read as a prerelease.
        int metadata = value.IndexOf('+', StringComparison.Ordinal);
        if (metadata >= 0)
        {
            value = value[..metadata];
        }

        string? prerelease = null;
        int separator = value.IndexOf('-', StringComparison.Ordinal);
        // Everything after the first '-' is the prerelease, so "1.2.3-rc-1" has prerelease "rc-1";
        // a trailing '-' with nothing after it fails.
        if (separator >= 0)
        {
            prerelease = value[(separator + 1)..];
            value = value[..separator];
            if (prerelease.Length == 0)
            {
                return false;
            }
        }

        string[] core = value.Split('.');
        if (core.Length is < 2 or > 3)
        {
            return false;
        }

        int[] numbers = new int[3];
        for (int index = 0; index < core.Length; index++)
        {
            // NumberStyles.None rejects signs, spaces and empty parts such as "1..2", and values
            // above int.MaxValue fail to parse.
            if (!int.TryParse(core[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]) ||
                numbers[index] < 0)
            {
                return false;
            }
        }

        version = new ReleaseVersion(numbers[0], numbers[1], numbers[2], prerelease);
        return true;
    }

    /// <summary>
    /// Major, minor and patch decide first; the prerelease matters only when all three tie.
    /// </summary>
    public int CompareTo(ReleaseVersion other)
    {
        int comparison = Major.CompareTo(other.Major);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0)
        {
            return comparison;
        }

        // A release sorts after any prerelease of the same core, so 1.2.3 > 1.2.3-rc.1.
        if (!IsPrerelease && !other.IsPrerelease)
        {
            return 0;
        }

        if (!IsPrerelease)
        {
            return 1;
        }

        if (!other.IsPrerelease)
        {
            return -1;
        }

        return ComparePrerelease(_prerelease!, other._prerelease!);
    }

    /// <summary>
    /// Prerelease text is matched ordinally, so case differences make versions unequal.
    /// </summary>
    public bool Equals(ReleaseVersion other)
    {
        return Major == other.Major &&
               Minor == other.Minor &&
               Patch == other.Patch &&
               string.Equals(_prerelease, other._prerelease, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => obj is ReleaseVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, _prerelease);

    public override string ToString()
    {
        // Always prints three parts and no metadata, so "v1.2+x" comes back as "1.2.0".
        string version = string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
        return IsPrerelease ? version + "-" + _prerelease : version;
    }

    public static bool operator <(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) > 0;

    public static bool operator ==(ReleaseVersion left, ReleaseVersion right) => left.Equals(right);

    public static bool operator !=(ReleaseVersion left, ReleaseVersion right) => !left.Equals(right);

    public static bool operator <=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Compares the dot-separated prerelease identifiers pairwise from the left and returns at the
    /// first difference.
    /// </summary>
    private static int ComparePrerelease(string left, string right)
    {
        string[] leftParts = left.Split('.');
        string[] rightParts = right.Split('.');
        for (int index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            // When every shared identifier ties, the shorter list sorts first: "alpha" <
            // "alpha.1".
            if (index >= leftParts.Length)
            {
                return -1;
            }
            if (index >= rightParts.Length)
            {
                return 1;
            }

            string leftPart = leftParts[index];
            string rightPart = rightParts[index];
            // Identifiers that parse as non-negative ints compare numerically, so "rc.2" <
            // "rc.10"; a digit-only identifier too large for int is compared as text.
            bool leftNumeric = int.TryParse(leftPart, NumberStyles.None, CultureInfo.InvariantCulture, out int leftNumber);
            bool rightNumeric = int.TryParse(rightPart, NumberStyles.None, CultureInfo.InvariantCulture, out int rightNumber);
            int comparison;
            if (leftNumeric && rightNumeric)
            {
                comparison = leftNumber.CompareTo(rightNumber);
            }
            else if (leftNumeric)
            {
                // A numeric identifier sorts before a textual one: "alpha.1" < "alpha.beta".
                comparison = -1;
            }
            else if (rightNumeric)
            {
                comparison = 1;
            }
            else
            {
                // Textual identifiers compare by code point, so "Beta" sorts before "alpha".
                comparison = string.CompareOrdinal(leftPart, rightPart);
            }

            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }
}

/// <summary>
/// Checks the latest public GitHub release for a newer 5DO tag. The provider exposes the release
/// tag, release page, download URL, publication time, and platform executable assets without an
/// authentication request.
/// </summary>
public static class UpdateChecker
{
    public const string Repository = "selrirel/5DO";

    public const string ReleasesUrl = "https://github.com/" + Repository + "/releases";

    public const string LatestReleaseUrl = ReleasesUrl + "/latest";

    public const string ReleaseApiUrl = "https://api.github.com/repos/" + Repository + "/releases/latest";

    /// <summary>
    /// Cached results younger than this are returned without a request.
    /// </summary>
    public static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromHours(6);

    /// <summary>
    /// Per-check limit applied through a linked token, separate from the shared client's own
    /// 10-second limit.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One client is shared by every call of the public CheckAsync and created once for the type.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>Opt-out and unattended-build detection for startup checks.</summary>
    public static bool IsEnabled
    {
        get
        {
            // Setting BRARATEC_UPDATE_CHECK to "0" disables the check even outside a CI environment.
            if (string.Equals(
                    Environment.GetEnvironmentVariable("BRARATEC_UPDATE_CHECK"),
                    "0",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Any of these variables set to a value other than "0" or "false" turns the check off;
            // an empty value counts as set.
            return !IsTruthy("CI") && !IsTruthy("GITHUB_ACTIONS") && !IsTruthy("TF_BUILD");
        }
    }

    public static string DefaultCachePath => Path.Combine(PortablePaths.DataDirectory, "update-check.json");

    public static Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        // Supplies the shared client, the current UTC time and a fixed current-version string; the
        // internal overload takes these as parameters so they can be given directly.
        return CheckAsync(new UpdateCheckOptions { Force = force }, Http, "1.21.3", DateTimeOffset.UtcNow, cancellationToken);
    }

    internal static async Task<UpdateCheckResult> CheckAsync(
        UpdateCheckOptions options,
        HttpClient httpClient,
        string currentVersion,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(currentVersion);

        // The cache is read before any request so it can serve both the freshness shortcut and
        // every fallback path.
        UpdateCacheEntry? cached = TryReadCache(options.CachePath);
        if (!options.Force && IsFresh(cached, now, options.CacheDuration))
        {
            return new UpdateCheckResult(CreateInfo(cached!, currentVersion), Error: null, FromCache: true);
        }

        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on the caller's token or after options.Timeout, whichever
            // comes first, and the client's 10-second Timeout also applies.
            timeout.CancelAfter(options.Timeout);
            using HttpRequestMessage request = new(HttpMethod.Get, options.ReleaseApiUrl);
            // These headers ask for the GitHub JSON media type and a fixed API version.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
            request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");

            using HttpResponseMessage response = await httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // ResponseHeadersRead completes once headers arrive, so a failure status is handled
            // without reading the body.
            if (!response.IsSuccessStatusCode)
            {
                Serilog.Log.Debug(
                    "Update check returned HTTP {Status}; using the cached result when available.",
                    (int)response.StatusCode);
                return Fallback(cached, currentVersion, $"GitHub returned HTTP {(int)response.StatusCode}.");
            }

            string json = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            // ParseRelease throws FormatException for an unrecognized tag, which the filter below
            // turns into a fallback, so a bad entry is never cached.
            UpdateCacheEntry entry = ParseRelease(json, now);
            // A failed cache write does not change the result; the fresh data is still returned.
            TryWriteCache(options.CachePath, entry);
            return new UpdateCheckResult(CreateInfo(entry, currentVersion), Error: null, FromCache: false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or
            TaskCanceledException or
            JsonException or
            InvalidOperationException or
            NotSupportedException or
            FormatException)
        {
            // Timeouts and cancellations surfacing as TaskCanceledException, malformed JSON, a
            // non-object JSON root and bad tags all end here; they are logged at debug level only
            // and not rethrown.
            Serilog.Log.Debug(exception, "Update check failed.");
            return Fallback(cached, currentVersion, exception.Message);
        }
        catch (IOException exception)
        {
            Serilog.Log.Debug(exception, "Update check cache read/write failed.");
            return Fallback(cached, currentVersion, exception.Message);
        }
    }

    /// <summary>
    /// A cached entry, fresh or stale, wins over the error, so the error text reaches callers only
    /// when no cache exists; FromCache shows which case happened.
    /// </summary>
    private static UpdateCheckResult Fallback(UpdateCacheEntry? cached, string currentVersion, string error)
    {
        return cached is null
            ? new UpdateCheckResult(Info: null, Error: error, FromCache: false)
            : new UpdateCheckResult(CreateInfo(cached, currentVersion), Error: null, FromCache: true);
    }

    private static UpdateInfo CreateInfo(UpdateCacheEntry entry, string currentVersion)
    {
        // The non-short-circuit & runs both parses, so both out values are assigned even if one
        // fails. An update is offered only when both parse and latest is strictly greater: 1.22.0
        // over 1.21.3 counts, 1.21.3-rc.1 over 1.21.3 does not.
        bool comparable = ReleaseVersion.TryParse(entry.LatestVersion, out ReleaseVersion latest) &
                          ReleaseVersion.TryParse(currentVersion, out ReleaseVersion current);
        return new UpdateInfo(
            comparable && latest > current,
            currentVersion,
            entry.LatestVersion,
            entry.ReleaseName,
            entry.ReleasePageUrl,
            entry.DownloadUrl,
            entry.PublishedAtUtc,
            entry.AssetName);
    }

    private static bool IsFresh(UpdateCacheEntry? entry, DateTimeOffset now, TimeSpan duration)
    {
        if (entry is null)
        {
            return false;
        }

        // A negative age, from a checked time in the future, counts as stale; with a 6-hour
        // duration an entry checked 5 hours ago is fresh and one checked 7 hours ago is not.
        TimeSpan age = now - entry.CheckedAtUtc;
        return age >= TimeSpan.Zero && age <= duration;
    }

    private static UpdateCacheEntry ParseRelease(string json, DateTimeOffset now)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // JsonDocument.Parse throws JsonException on malformed text, and a non-object root makes
        // property lookups throw InvalidOperationException; CheckAsync handles both.
        JsonElement root = document.RootElement;

        string tag = GetString(root, "tag_name");
        if (!ReleaseVersion.TryParse(tag, out ReleaseVersion version))
        {
            throw new FormatException($"The release tag '{tag}' is not a recognized version.");
        }

        string name = GetString(root, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            // The fallback name is the fixed prefix plus the normalized version, so tag "v1.22"
            // gives a name ending in "1.22.0".
            name = "5DO " + version;
        }

        string htmlUrl = GetString(root, "html_url");
        if (!IsHttpUrl(htmlUrl))
        {
            // A missing or non-HTTP(S) page link is replaced by the latest-release page.
            htmlUrl = LatestReleaseUrl;
        }

        (string? assetName, string? downloadUrl) = SelectAsset(root);

        // A missing or unparsable time leaves null; a given offset is converted to UTC, and a time
        // without one is read as UTC.
        DateTimeOffset? published = null;
        if (DateTimeOffset.TryParse(
                GetString(root, "published_at"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsedPublishedAt))
        {
            published = parsedPublishedAt.ToUniversalTime();
        }

        // The version is stored normalized, and the download link falls back to the release page
        // when no asset matched.
        return new UpdateCacheEntry
        {
            CheckedAtUtc = now,
            LatestVersion = version.ToString(),
            ReleaseName = name,
            ReleasePageUrl = htmlUrl,
            DownloadUrl = string.IsNullOrWhiteSpace(downloadUrl) ? htmlUrl : downloadUrl,
            PublishedAtUtc = published,
            AssetName = assetName
        };
    }

    private static (string? AssetName, string? DownloadUrl) SelectAsset(in JsonElement root)
    {
        // An unsupported platform gets no asset, which later makes the download link the release
        // page.
        string? token = PlatformAssetToken;
        if (token is null || !root.TryGetProperty("assets", out JsonElement assets) ||
            assets.ValueKind != JsonValueKind.Array)
        {
            return (null, null);
        }

        // The first asset with a nonblank name containing the token, ignoring case, and an HTTP(S)
        // link wins; token "linux-x64" matches "App-Linux-X64.tar.gz".
        foreach (JsonElement asset in assets.EnumerateArray())
        {
            string name = GetString(asset, "name");
            string url = GetString(asset, "browser_download_url");
            if (!string.IsNullOrWhiteSpace(name) &&
                IsHttpUrl(url) &&
                name.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return (name, url);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Recomputed on each access from the running OS and process architecture.
    /// </summary>
    internal static string? PlatformAssetToken
        => GetPlatformAssetToken(
            OperatingSystem.IsWindows(),
            OperatingSystem.IsLinux(),
            OperatingSystem.IsMacOS(),
            RuntimeInformation.ProcessArchitecture);

    internal static string? GetPlatformAssetToken(
        bool isWindows,
        bool isLinux,
        bool isMacOs,
        Architecture architecture)
    {
        // Only x64 and Arm64 map to a name; any other architecture yields null before the OS is
        // considered.
        string? architectureName = architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => null
        };
        if (architectureName is null)
        {
            return null;
        }
        // OS flags are tested in the order Windows, Linux, macOS: Linux on Arm64 gives
        // "linux-arm64", and no matching OS gives null.
        if (isWindows)
        {
            return "win-" + architectureName;
        }
        if (isLinux)
        {
            return "linux-" + architectureName;
        }
        return isMacOs ? "osx-" + architectureName : null;
    }

    private static string GetString(in JsonElement element, string property)
    {
        // Missing properties, JSON null, numbers and other non-string values all read as an empty
        // string, which callers treat as absent.
        return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }

    private static bool IsHttpUrl(string? value)
    {
        // Only absolute http and https URIs pass; relative links and other schemes fail.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
               (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal));
    }

    private static UpdateCacheEntry? TryReadCache(string path)
    {
        // A blank cache path turns caching off for both reading and writing.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Deserialization uses the type metadata from UpdateCacheJsonContext.
            UpdateCacheEntry? entry = JsonSerializer.Deserialize<UpdateCacheEntry>(
                File.ReadAllText(path),
                UpdateCacheJsonContext.Default.UpdateCacheEntry);
            // An entry without a LatestVersion, including a document holding only JSON null,
            // counts as no cache.
            return string.IsNullOrWhiteSpace(entry?.LatestVersion) ? null : entry;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Unreadable or corrupt cache files are logged and treated as absent, never as fatal.
            Serilog.Log.Debug(exception, "Update check cache could not be read.");
            return null;
        }
    }

    private static void TryWriteCache(string path, UpdateCacheEntry entry)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            string json = JsonSerializer.Serialize(entry, UpdateCacheJsonContext.Default.UpdateCacheEntry);
            // AtomicFile reports failure through its return value, which is only logged.
            if (!AtomicFile.WriteAllText(path, json, "update check cache"))
            {
                Serilog.Log.Debug("Update check cache {Path} could not be written.", path);
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            Serilog.Log.Debug(exception, "Update check cache {Path} could not be serialized.", path);
        }
    }

    private static bool IsTruthy(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        // Unset means false; any other value, including empty or "no", counts as true except "0"
        // and "false" in any case.
        return value is not null &&
               !string.Equals(value, "0", StringComparison.Ordinal) &&
               !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    private static HttpClient CreateHttpClient()
    {
        // The 10-second client limit bounds every request regardless of per-call timeouts, and the
        // User-Agent goes on every request because the GitHub API rejects requests without one.
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("5DO-UpdateChecker/1.0");
        return client;
    }
}

/// <summary>
/// Settings for a single check; each init-only property defaults to the matching UpdateChecker
/// value, and the cache path is computed from the data directory when the record is created.
/// </summary>
public sealed record UpdateCheckOptions
{
    public bool Force { get; init; }

    public string CachePath { get; init; } = UpdateChecker.DefaultCachePath;

    public TimeSpan CacheDuration { get; init; } = UpdateChecker.DefaultCacheDuration;

    public TimeSpan Timeout { get; init; } = UpdateChecker.DefaultTimeout;

    /// <summary>The release service asked; tests point it at a stand-in on 127.0.0.1.</summary>
    public string ReleaseApiUrl { get; init; } = UpdateChecker.ReleaseApiUrl;
}
