/*
 * Adapts ShortVideoPluginService to the host's IShareDownloadPlugin contract. Authorization does
 * nothing real: the begin step returns normalized settings with empty device-flow fields,
 * completion always reports success and clears LastError, and a profile refresh resets the status.
 * Each of these returns the settings re-serialized through ToJson. Resolution calls the service
 * and copies each result into a PluginResolvedDownload, leaving the proxy and remote-cleanup
 * fields null.
 */
using FlashDown.Plugin.Abstractions;

namespace FlashDown.ShortVideo.Plugin;

public sealed class ShortVideoShareDownloadPlugin : IShareDownloadPlugin
{
    public string PluginId => "flashdown.short.video";

    public string HandlerId => "short.video";

    public string DisplayName => "短视频平台";

    public bool CanHandle(string input)
    {
        return ShortVideoPluginService.CanHandle(input);
    }

    /// <summary>
    /// Every device-flow field is empty or zero; only SettingsJson carries data back.
    /// </summary>
    public Task<PluginAuthSession> BeginAuthorizationAsync(
        string? settingsJson,
        CancellationToken cancellationToken = default)
    {
        var settings = ShortVideoPluginSettings.FromJson(settingsJson);
        return Task.FromResult(new PluginAuthSession(
            SettingsJson: settings.ToJson(),
            VerificationUrl: string.Empty,
            UserCode: string.Empty,
            DeviceCode: string.Empty,
            QrCodeUrl: string.Empty,
            CreatedAtUtc: null,
            ExpiresInSeconds: 0,
            IntervalSeconds: 0));
    }

    /// <summary>
    /// Always reports success with IsPending and IsExpired false. The returned SettingsJson has
    /// AuthStatus reset to its default and LastError cleared.
    /// </summary>
    public Task<PluginAuthStatus> CompleteAuthorizationAsync(
        string? settingsJson,
        string deviceCode,
        CancellationToken cancellationToken = default)
    {
        var settings = ShortVideoPluginSettings.FromJson(settingsJson);
        settings.AuthStatus = "无需授权";
        settings.LastError = string.Empty;
        return Task.FromResult(new PluginAuthStatus(
            SettingsJson: settings.ToJson(),
            IsPending: false,
            IsExpired: false,
            IsSuccess: true,
            Message: "短视频平台插件无需授权，可直接解析链接。",
            Profile: BuildProfileSnapshot(settings)));
    }

    /// <summary>
    /// The reset status is saved only through the snapshot's SettingsJson, because
    /// BuildProfileSnapshot serializes after the assignment.
    /// </summary>
    public Task<PluginProfileSnapshot> RefreshProfileAsync(
        string? settingsJson,
        CancellationToken cancellationToken = default)
    {
        var settings = ShortVideoPluginSettings.FromJson(settingsJson);
        settings.AuthStatus = "无需授权";
        return Task.FromResult(BuildProfileSnapshot(settings));
    }

    /// <summary>
    /// Always returns null; this plugin has no extraction code to find.
    /// </summary>
    public string? TryExtractPassword(string raw)
    {
        return null;
    }

    /// <summary>
    /// Service errors such as a missing link, a yt-dlp failure or invalid JSON propagate unchanged.
    /// Results keep the service's order, so the two halves of a split pair stay next to each other.
    /// </summary>
    public async Task<IReadOnlyList<PluginResolvedDownload>> ResolveDownloadsAsync(
        string? settingsJson,
        string shareText,
        string? extractionCode,
        CancellationToken cancellationToken = default)
    {
        var results = await ShortVideoPluginService.ResolveDownloadsAsync(settingsJson, shareText, cancellationToken);
        // The leading arguments are positional and follow the record's parameter order, so
        // reordering same-typed string parameters in PluginResolvedDownload would swap values
        // without any compile error.
        return results.Select(item => new PluginResolvedDownload(
                item.Url,
                item.FileName,
                item.Size,
                item.SharePath,
                item.ResolvedUrl,
                item.RequestCookieHeader,
                item.RequestReferer,
                item.RequestUserAgent,
                ProxyKind: null,
                ProxyToken: null,
                ProxySourceUrl: null,
                ProxyAccessToken: null,
                ProxyFsId: null,
                RemoteCleanupBatchId: null,
                RemoteCleanupRootPath: null,
                PostProcessKind: item.PostProcessKind,
                PostProcessGroupId: item.PostProcessGroupId,
                PostProcessRole: item.PostProcessRole,
                PostProcessOutputFileName: item.PostProcessOutputFileName,
                PostProcessDeleteSources: item.PostProcessDeleteSources,
                PostProcessAutoMerge: item.PostProcessAutoMerge,
                AdditionalHeaders: item.AdditionalHeaders))
            .ToList();
    }

    /// <summary>
    /// The account fields are fixed placeholders; only AuthStatus, LastError and the serialized
    /// settings change between calls.
    /// </summary>
    private static PluginProfileSnapshot BuildProfileSnapshot(ShortVideoPluginSettings settings)
    {
        return new PluginProfileSnapshot(
            SettingsJson: settings.ToJson(),
            VipType: "无需登录",
            AccountUk: 0L,
            AccountName: "-",
            AuthStatus: settings.AuthStatus,
            LastError: settings.LastError);
    }
}
