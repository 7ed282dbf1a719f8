/*
 * Wraps the RetroAchievements web API: each public method builds a form-encoded parameter set for
 * one request type, posts it to "/dorequest.php" on the configured host, and maps the JSON reply
 * into a result model. Every call goes through PostAsync, which turns transport failures,
 * non-success status codes, empty bodies and non-JSON replies into a null document, so each caller
 * reports a generic "unable to contact" result or null. The award and leaderboard submissions also
 * carry an MD5 signature built from their own parameters. The static Get* helpers read JSON
 * leniently, falling back to defaults instead of throwing on missing or mistyped fields.
 */
using BraraTec.Achievements.Models;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;

namespace BraraTec.Achievements;

public sealed class RetroAchievementsClient : IDisposable
{
    public const string DefaultHost = "https://retroachievements.org";
    /// <summary>
    /// Used only to build image and badge URLs when the game data omits full URLs; it does not
    /// follow the configured Host.
    /// </summary>
    private const string DefaultMediaHost = "https://media.retroachievements.org";
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose never disposes a
    /// client the caller passed in and may still be using.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly string _userAgent;

    public RetroAchievementsClient(string? host = null, HttpClient? httpClient = null, string? userAgent = null)
    {
        // A null, blank, unparsable or non-HTTP(S) host falls back to DefaultHost, so Host is
        // always an absolute http or https URL without a trailing slash.
        Host = NormalizeHost(host);
        _http = httpClient ?? new HttpClient();
        _ownsHttp = httpClient is null;
        // The same string is sent as the User-Agent header on every request and, for session
        // starts, as the "l" parameter.
        _userAgent = string.IsNullOrWhiteSpace(userAgent) ? RetroAchievementsCompliance.UserAgent : userAgent;
    }

    public string Host { get; }

    public async Task<RaLoginResult> LoginAsync(string username, string secret, bool isToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "login2",
            ["u"] = username,
            [isToken ? "t" : "p"] = secret,
        };

        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        // PostAsync returns null for any transport or parsing failure, so this is the only path
        // that produces the generic contact error.
        if (response is null)
            return new RaLoginResult { Success = false, Error = "Unable to contact RetroAchievements." };
        var root = response.RootElement;
        if (!GetBool(root, "Success"))
            return new RaLoginResult { Success = false, Error = GetString(root, "Error") };

        // Missing numeric fields read as 0 and missing strings as empty, so a success reply with a
        // sparse body still yields a result.
        return new RaLoginResult
        {
            Success = true,
            DisplayName = GetString(root, "User"),
            Token = GetString(root, "Token"),
            Score = GetUInt32(root, "Score"),
            SoftcoreScore = GetUInt32(root, "SoftcoreScore"),
            UnreadMessages = GetUInt32(root, "Messages"),
            AvatarUrl = GetString(root, "AvatarUrl"),
        };
    }

    public async Task<RaGameIdResult> ResolveHashAsync(string gameHash, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameHash);

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "gameid",
            ["m"] = gameHash,
        };
        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new RaGameIdResult(false, "Unable to contact RetroAchievements.", 0);
        var root = response.RootElement;
        // Unlike login, the server's own values are passed through even when Success is false; a
        // missing GameID reads as 0.
        return new RaGameIdResult(GetBool(root, "Success"), GetString(root, "Error"), GetUInt32(root, "GameID"));
    }

    public async Task<RaGameData?> FetchGameAsync(uint gameId, string username, string token,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfZero(gameId);
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "patch",
            ["u"] = username,
            ["t"] = token,
            ["g"] = gameId.ToString(CultureInfo.InvariantCulture),
        };

        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        // Null covers both an unreachable server and a reply whose Success is false or lacks a
        // PatchData object, so callers cannot tell these apart.
        if (response is null)
            return null;
        var root = response.RootElement;
        if (!GetBool(root, "Success") || !root.TryGetProperty("PatchData", out var patch) ||
            patch.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The icon name is reduced to a bare file stem so it can be rebuilt into a media URL below
        // when the server gave no full ImageIconURL.
        var imageIcon = StripImagePath(GetString(patch, "ImageIcon"));
        var imageUrl = GetString(patch, "ImageIconURL");
        if (string.IsNullOrEmpty(imageUrl) && !string.IsNullOrEmpty(imageIcon))
            imageUrl = DefaultMediaHost + "/Images/" + imageIcon + ".png";

        var achievements = new List<RaAchievement>();
        if (patch.TryGetProperty("Achievements", out var achievementArray) &&
            achievementArray.ValueKind == JsonValueKind.Array)
        {
            // Non-object array entries are skipped; a missing or non-array Achievements field
            // leaves the list empty rather than failing.
            foreach (var element in achievementArray.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var badgeName = GetString(element, "BadgeName");
                var badgeUrl = GetString(element, "BadgeURL");
                // With no BadgeURL and a BadgeName of "00123", this becomes the media host plus
                // "/Badge/00123.png", and the locked variant below ends in "00123_lock.png".
                if (string.IsNullOrEmpty(badgeUrl) && !string.IsNullOrEmpty(badgeName))
                    badgeUrl = DefaultMediaHost + "/Badge/" + badgeName + ".png";
                var badgeLockedUrl = GetString(element, "BadgeLockedURL");
                if (string.IsNullOrEmpty(badgeLockedUrl) && !string.IsNullOrEmpty(badgeName))
                    badgeLockedUrl = DefaultMediaHost + "/Badge/" + badgeName + "_lock.png";
                achievements.Add(new RaAchievement
                {
                    Id = GetUInt32(element, "ID"),
                    Title = NormalizeMissableTitle(GetString(element, "Title")),
                    Description = GetString(element, "Description"),
                    Flags = GetUInt32(element, "Flags"),
                    Points = GetUInt32(element, "Points"),
                    MemAddr = GetString(element, "MemAddr"),
                    Author = GetString(element, "Author"),
                    BadgeUrl = badgeUrl,
                    BadgeLockedUrl = badgeLockedUrl,
                    Type = GetString(element, "Type"),
                    Rarity = GetDouble(element, "Rarity", 100.0),
                    RarityHardcore = GetDouble(element, "RarityHardcore", 100.0),
                });
            }
        }

        var leaderboards = new List<RaLeaderboardDefinition>();
        if (patch.TryGetProperty("Leaderboards", out var leaderboardArray) &&
            leaderboardArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in leaderboardArray.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                leaderboards.Add(new RaLeaderboardDefinition
                {
                    Id = GetUInt32(element, "ID"),
                    Title = GetString(element, "Title"),
                    Description = GetString(element, "Description"),
                    Mem = GetString(element, "Mem"),
                    Format = GetString(element, "Format"),
                    LowerIsBetter = GetBool(element, "LowerIsBetter"),
                    Hidden = GetBool(element, "Hidden"),
                });
            }
        }

        return new RaGameData
        {
            GameId = GetUInt32(patch, "ID"),
            Title = GetString(patch, "Title"),
            ConsoleId = GetUInt32(patch, "ConsoleID"),
            ImageUrl = imageUrl,
            RichPresence = GetString(patch, "RichPresencePatch"),
            Achievements = achievements,
            Leaderboards = leaderboards,
        };
    }

    /// <summary>
    /// No argument checks are made here, so a zero game id or empty hash is sent to the server as
    /// is.
    /// </summary>
    public async Task<RaSessionResult> StartSessionAsync(uint gameId, string gameHash, string username, string token,
        bool hardcore, CancellationToken cancellationToken = default)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "startsession",
            ["u"] = username,
            ["t"] = token,
            ["g"] = gameId.ToString(CultureInfo.InvariantCulture),
            ["h"] = hardcore ? "1" : "0",
            ["m"] = gameHash,
            ["l"] = _userAgent,
        };
        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new RaSessionResult { Success = false, Error = "Unable to contact RetroAchievements." };
        var root = response.RootElement;
        if (!GetBool(root, "Success"))
            return new RaSessionResult { Success = false, Error = GetString(root, "Error") };
        return new RaSessionResult
        {
            Success = true,
            Unlocks = ParseUnlocks(root, "Unlocks"),
            HardcoreUnlocks = ParseUnlocks(root, "HardcoreUnlocks"),
            ServerNow = GetInt64(root, "ServerNow"),
        };
    }

    public async Task<RaAwardResult> AwardAchievementAsync(uint achievementId, string username, string token,
        bool hardcore, string? gameHash, uint secondsSinceUnlock = 0, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfZero(achievementId);
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "awardachievement",
            ["u"] = username,
            ["t"] = token,
            ["a"] = achievementId.ToString(CultureInfo.InvariantCulture),
            ["h"] = hardcore ? "1" : "0",
            ["v"] = BuildAchievementSignature(achievementId, username, hardcore, secondsSinceUnlock),
        };
        if (!string.IsNullOrEmpty(gameHash))
            parameters["m"] = gameHash;
        // The "o" delay parameter is sent only when nonzero, matching the signature, which
        // includes the delay only in that case.
        if (secondsSinceUnlock != 0)
            parameters["o"] = secondsSinceUnlock.ToString(CultureInfo.InvariantCulture);

        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new RaAwardResult { Success = false, Error = "Unable to contact RetroAchievements." };
        var root = response.RootElement;
        var success = GetBool(root, "Success");
        var error = GetString(root, "Error");
        // "already has" is not a real failure – the server set is identical.
        if (!success && error.StartsWith("User already has", StringComparison.Ordinal))
            success = true;
        return new RaAwardResult
        {
            Success = success,
            Error = success ? string.Empty : error,
            NewScore = GetUInt32(root, "Score"),
            NewSoftcoreScore = GetUInt32(root, "SoftcoreScore"),
            AwardedAchievementId = GetUInt32(root, "AchievementID"),
            AchievementsRemaining = (uint)(root.TryGetProperty("AchievementsRemaining", out _)
                ? (int)GetUInt32(root, "AchievementsRemaining")
                : -1),
        };
    }

    public async Task<RaPingResult> PingAsync(uint gameId, string gameHash, string username, string token,
        bool hardcore, string? richPresence, CancellationToken cancellationToken = default)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "ping",
            ["u"] = username,
            ["t"] = token,
            ["g"] = gameId.ToString(CultureInfo.InvariantCulture),
            ["h"] = hardcore ? "1" : "0",
            ["x"] = gameHash,
        };
        if (!string.IsNullOrEmpty(richPresence))
            parameters["m"] = richPresence;

        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new RaPingResult { Success = false, Error = "Unable to contact RetroAchievements." };
        var root = response.RootElement;
        return new RaPingResult
        {
            Success = GetBool(root, "Success"),
            Error = GetString(root, "Error"),
        };
    }

    /// <summary>Achievement ids the account has already unlocked in the given mode.</summary>
    public async Task<RaUserUnlocksResult> FetchUserUnlocksAsync(uint gameId, string username, string token,
        bool hardcore, CancellationToken cancellationToken = default)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "unlocks",
            ["u"] = username,
            ["t"] = token,
            ["g"] = gameId.ToString(CultureInfo.InvariantCulture),
            ["h"] = hardcore ? "1" : "0",
        };
        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new RaUserUnlocksResult { Success = false, Error = "Unable to contact RetroAchievements." };
        var root = response.RootElement;
        if (!GetBool(root, "Success"))
            return new RaUserUnlocksResult { Success = false, Error = GetString(root, "Error") };
        var ids = new List<uint>();
        // Only array entries that are numbers fitting in a uint are collected.
        if (root.TryGetProperty("UserUnlocks", out var array) && array.ValueKind == JsonValueKind.Array)
            foreach (var element in array.EnumerateArray())
                if (element.TryGetUInt32(out var id))
                    ids.Add(id);
        return new RaUserUnlocksResult { Success = true, AchievementIds = ids };
    }

    public async Task<RaLeaderboardSubmitResult> SubmitLeaderboardAsync(uint leaderboardId, int score, string username,
        string token, string gameHash, uint secondsSinceCompletion = 0, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfZero(leaderboardId);
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["r"] = "submitlbentry",
            ["u"] = username,
            ["t"] = token,
            ["i"] = leaderboardId.ToString(CultureInfo.InvariantCulture),
            ["s"] = score.ToString(CultureInfo.InvariantCulture),
            ["v"] = BuildLeaderboardSignature(leaderboardId, username, score, secondsSinceCompletion),
        };
        if (!string.IsNullOrEmpty(gameHash))
            parameters["m"] = gameHash;
        // As with achievements, the delay is sent and signed only when nonzero.
        if (secondsSinceCompletion != 0)
            parameters["o"] = secondsSinceCompletion.ToString(CultureInfo.InvariantCulture);

        using var response = await PostAsync("/dorequest.php", parameters, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new RaLeaderboardSubmitResult { Success = false, Error = "Unable to contact RetroAchievements." };
        var root = response.RootElement;
        if (!GetBool(root, "Success"))
            return new RaLeaderboardSubmitResult { Success = false, Error = GetString(root, "Error") };
        // When Response is missing, resp is a default element with kind Undefined; GetInt32 and
        // the object checks below then give 0 instead of throwing.
        var resp = root.TryGetProperty("Response", out var responseElement) ? responseElement : default;
        return new RaLeaderboardSubmitResult
        {
            Success = true,
            SubmittedScore = GetInt32(resp, "Score"),
            BestScore = GetInt32(resp, "BestScore"),
            NewRank = (uint)(resp is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("RankInfo", out var info)
                ? (int)GetUInt32(info, "Rank")
                : 0),
            NumEntries = (uint)(resp is { ValueKind: JsonValueKind.Object } s && s.TryGetProperty("RankInfo", out var entry)
                ? (int)GetUInt32(entry, "NumEntries")
                : 0),
        };
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <summary>
    /// Returns a parsed document the caller must dispose, or null for a non-success status, a blank
    /// body, a network error, a timeout, non-JSON content or a request that cannot be built.
    /// </summary>
    private async Task<JsonDocument?> PostAsync(string path, Dictionary<string, string> parameters,
        CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(parameters);
        using var request = new HttpRequestMessage(HttpMethod.Post, Host + path);
        request.Content = content;
        request.Headers.UserAgent.ParseAdd(_userAgent);
        try
        {
            // ResponseHeadersRead lets the status check run before the body is read, so error
            // bodies are never downloaded.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return JsonDocument.Parse(text);
        }
        catch (HttpRequestException ex)
        {
            Log.Debug(ex, "RetroAchievements request {Path} failed.", path);
            return null;
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Debug(ex, "RetroAchievements request {Path} timed out.", path);
            return null;
        }
        catch (JsonException ex)
        {
            Log.Debug(ex, "RetroAchievements request {Path} returned non-JSON content.", path);
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or ArgumentException)
        {
            Log.Debug(ex, "RetroAchievements request {Path} could not be created.", path);
            return null;
        }
    }

    /// <summary>
    /// Missing or non-array properties give an empty list; non-object entries are skipped and a
    /// missing ID becomes an unlock with id 0.
    /// </summary>
    private static List<RaUnlock> ParseUnlocks(JsonElement root, string propertyName)
    {
        var result = new List<RaUnlock>();
        if (!root.TryGetProperty(propertyName, out var unlocks) || unlocks.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var element in unlocks.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                continue;
            result.Add(new RaUnlock(GetUInt32(element, "ID")));
        }
        return result;
    }

    private static string BuildAchievementSignature(uint achievementId, string username, bool hardcore, uint seconds)
    {
        // For id 42, user "bob", hardcore and no delay the signed text is "42bob1"; with a
        // 5-second delay the id is appended again, giving "42bob1425".
        var builder = new StringBuilder()
            .Append(achievementId.ToString(CultureInfo.InvariantCulture))
            .Append(username)
            .Append(hardcore ? "1" : "0");
        if (seconds != 0)
            builder.Append(achievementId.ToString(CultureInfo.InvariantCulture))
                .Append(seconds.ToString(CultureInfo.InvariantCulture));
        return Sign(builder.ToString());
    }

    private static string BuildLeaderboardSignature(uint leaderboardId, string username, int score, uint seconds)
    {
        // For leaderboard 7, user "bob", score 1500 and a 3-second delay the signed text is
        // "7bob15003"; a negative score contributes its minus sign, as in "7bob-20".
        var builder = new StringBuilder()
            .Append(leaderboardId.ToString(CultureInfo.InvariantCulture))
            .Append(username)
            .Append(score.ToString(CultureInfo.InvariantCulture));
        if (seconds != 0)
            builder.Append(seconds.ToString(CultureInfo.InvariantCulture));
        return Sign(builder.ToString());
    }

    /// <summary>
    /// Produces the 32-character lowercase hex MD5 of the text's UTF-8 bytes.
    /// </summary>
    private static string Sign(string text)
        => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    private static string NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return DefaultHost;
        host = host.Trim().TrimEnd('/');
        if (!host.Contains("://", StringComparison.Ordinal))
            host = "https://" + host;
        if (!Uri.TryCreate(host, UriKind.Absolute, out var uri) ||
            (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
        {
            return DefaultHost;
        }
        return host;
    }

    /// <summary>
    /// RetroAchievements returns image icons as "/Images/071676.png"; the media CDN
    /// wants the bare "071676".
    /// </summary>
    private static string StripImagePath(string value)
    {
        var slash = value.LastIndexOf('/');
        // A value without a slash is returned unchanged, extension included.
        if (slash < 0)
            return value;
        var file = value[(slash + 1)..];
        var dot = file.LastIndexOf('.');
        // Requiring dot > 0 keeps a name that only starts with a dot, such as ".png", whole
        // instead of returning an empty string.
        return dot > 0 ? file[..dot] : file;
    }

    /// <summary>
    /// Removes one case-sensitive "[m]" marker from either end: "[m] Boss" and "Boss [m]" both
    /// become "Boss", while "[M] Boss" is left as is.
    /// </summary>
    private static string NormalizeMissableTitle(string title)
    {
        if (title.StartsWith("[m]", StringComparison.Ordinal))
            return title[3..].TrimStart();
        if (title.EndsWith("[m]", StringComparison.Ordinal))
            return title[..^3].TrimEnd();
        return title;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so an ID of 12 reads as "12"; null, boolean,
    /// object and array values read as empty.
    /// </summary>
    private static string GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return string.Empty;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            _ => string.Empty,
        };
    }

    private static uint GetUInt32(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out var number))
            return number;
        // This fallback accepts numeric strings, so "42" reads as 42; negative, fractional or
        // too-large values read as 0.
        return uint.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static int GetInt32(JsonElement element, string propertyName)
    {
        // The kind check lets callers pass a default element, as SubmitLeaderboardAsync does, and
        // get 0.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static long GetInt64(JsonElement element, string propertyName)
    {
        // Same lenient rules as GetUInt32 but for 64-bit values, as used for the server's
        // timestamp.
        if (!element.TryGetProperty(propertyName, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            return number;
        return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static bool GetBool(JsonElement element, string propertyName, bool defaultValue = false)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return defaultValue;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var number) && number != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var parsed) ? parsed : defaultValue,
            _ => defaultValue,
        };
    }

    private static double GetDouble(JsonElement element, string propertyName, double defaultValue)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return defaultValue;
        // Numeric strings are not parsed here, so a quoted rarity falls back to the default.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : defaultValue;
    }
}
