/*
 * Holds the plugin's persisted options and account state, passed in and out as JSON strings.
 * FromJson deserializes the string, and Normalize replaces nulls and blanks, so the other classes
 * can read every string without null checks. ToJson normalizes the instance in place before
 * serializing it. Resolution reads only the tool paths, cookie sources, per-site cookie, user
 * agent and referer values, the mode, the height and the three stream flags.
 */
using System.Text.Json;

namespace FlashDown.ShortVideo.Plugin;

internal sealed class ShortVideoPluginSettings
{
    public string AuthStatus { get; set; } = "无需授权";

    public string LastMode { get; set; } = "video";

    public string LastError { get; set; } = string.Empty;

    public string LastMergeError { get; set; } = string.Empty;

    public string YtdlpPath { get; set; } = string.Empty;

    public string FfmpegPath { get; set; } = string.Empty;

    public string CookiesFromBrowser { get; set; } = string.Empty;

    public string CookieFilePath { get; set; } = string.Empty;

    public string BilibiliCookieHeader { get; set; } = string.Empty;

    public string BilibiliAuthStatus { get; set; } = "未登录";

    public string BilibiliAccountName { get; set; } = string.Empty;

    public string BilibiliAvatarUrl { get; set; } = string.Empty;

    public DateTime? BilibiliGrantedAtUtc { get; set; }

    public string DouyinCookieHeader { get; set; } = string.Empty;

    public string DouyinAuthStatus { get; set; } = "未登录";

    public string DouyinAccountName { get; set; } = string.Empty;

    public string DouyinAvatarUrl { get; set; } = string.Empty;

    public DateTime? DouyinGrantedAtUtc { get; set; }

    public string TiktokCookieHeader { get; set; } = string.Empty;

    public string TiktokAuthStatus { get; set; } = "未登录";

    public string TiktokAccountName { get; set; } = string.Empty;

    public string TiktokAvatarUrl { get; set; } = string.Empty;

    public DateTime? TiktokGrantedAtUtc { get; set; }

    public string DouyinRequestUserAgent { get; set; } = string.Empty;

    public string DouyinRequestReferer { get; set; } = string.Empty;

    public string TiktokRequestUserAgent { get; set; } = string.Empty;

    public string TiktokRequestReferer { get; set; } = string.Empty;

    /// <summary>
    /// A value of 0 means no height limit in the yt-dlp selector; Normalize raises negative values
    /// to 0.
    /// </summary>
    public int MaxVideoHeight { get; set; }

    /// <summary>
    /// Copied onto both halves of a split stream pair; all three flags default to true.
    /// </summary>
    public bool AutoMergeStreams { get; set; } = true;

    public bool PreferSplitVideoStreams { get; set; } = true;

    public bool DeleteSourceAfterMerge { get; set; } = true;

    /// <summary>
    /// Blank input returns defaults without calling Normalize, which works because the defaults are
    /// already normalized. A literal null JSON document also falls back to defaults, and malformed
    /// JSON throws a JsonException.
    /// </summary>
    public static ShortVideoPluginSettings FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ShortVideoPluginSettings();
        }

        var settings = JsonSerializer.Deserialize<ShortVideoPluginSettings>(json) ?? new ShortVideoPluginSettings();
        settings.Normalize();
        return settings;
    }

    /// <summary>
    /// Calling Normalize here changes this instance, so the caller also sees the cleaned values
    /// afterwards.
    /// </summary>
    public string ToJson()
    {
        Normalize();
        return JsonSerializer.Serialize(this);
    }

    /// <summary>
    /// Explicit nulls in the JSON replace the property initializers, and this method restores them.
    /// Status and mode fields fall back to their defaults when blank and are trimmed otherwise,
    /// while most other strings only lose null.
    /// </summary>
    public void Normalize()
    {
        AuthStatus = string.IsNullOrWhiteSpace(AuthStatus) ? "无需授权" : AuthStatus.Trim();
        LastMode = string.IsNullOrWhiteSpace(LastMode) ? "video" : LastMode.Trim();
        LastError ??= string.Empty;
        LastMergeError ??= string.Empty;
        YtdlpPath ??= string.Empty;
        FfmpegPath ??= string.Empty;
        // Trimmed and lowercased, so  Chrome  becomes chrome, before it is passed to
        // --cookies-from-browser.
        CookiesFromBrowser = (CookiesFromBrowser ?? string.Empty).Trim().ToLowerInvariant();
        CookieFilePath ??= string.Empty;
        BilibiliCookieHeader ??= string.Empty;
        BilibiliAuthStatus = string.IsNullOrWhiteSpace(BilibiliAuthStatus) ? "未登录" : BilibiliAuthStatus.Trim();
        BilibiliAccountName ??= string.Empty;
        BilibiliAvatarUrl ??= string.Empty;
        DouyinCookieHeader ??= string.Empty;
        DouyinAuthStatus = string.IsNullOrWhiteSpace(DouyinAuthStatus) ? "未登录" : DouyinAuthStatus.Trim();
        DouyinAccountName ??= string.Empty;
        DouyinAvatarUrl ??= string.Empty;
        TiktokCookieHeader ??= string.Empty;
        TiktokAuthStatus = string.IsNullOrWhiteSpace(TiktokAuthStatus) ? "未登录" : TiktokAuthStatus.Trim();
        TiktokAccountName ??= string.Empty;
        TiktokAvatarUrl ??= string.Empty;
        DouyinRequestUserAgent ??= string.Empty;
        DouyinRequestReferer ??= string.Empty;
        TiktokRequestUserAgent ??= string.Empty;
        TiktokRequestReferer ??= string.Empty;
        if (MaxVideoHeight < 0)
        {
            MaxVideoHeight = 0;
        }
    }
}
