/*
 * Defines the contracts a host uses to work with plugins: every plugin has identifiers and a
 * display name, and further interfaces add share-link downloading, configurable settings and
 * toolbar search. Settings travel as a JSON string passed into each call rather than held by any
 * interface member, and a profile refresh returns a settings string inside its snapshot. Download
 * resolution yields PluginResolvedDownload records that bundle, per file, the URL, request
 * headers, proxy details, remote cleanup data and post-processing instructions.
 */
namespace FlashDown.Plugin.Abstractions;

public interface IFlashDownPlugin
{
    string PluginId { get; }

    string HandlerId { get; }

    string DisplayName { get; }
}

public interface IShareDownloadPlugin : IFlashDownPlugin
{
    bool CanHandle(string input);

    /// <summary>
    /// Authorization takes two calls; the completing call receives a device code in addition to the
    /// settings string.
    /// </summary>
    Task<PluginAuthSession> BeginAuthorizationAsync(
        string settingsJson,
        CancellationToken cancellationToken = default);

    Task<PluginAuthStatus> CompleteAuthorizationAsync(
        string settingsJson,
        string deviceCode,
        CancellationToken cancellationToken = default);

    Task<PluginProfileSnapshot> RefreshProfileAsync(
        string settingsJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type is nullable, so callers must handle a null result for raw text.
    /// </summary>
    string? TryExtractPassword(string raw);

    /// <summary>
    /// The extraction code may be null, and one share text can resolve to several downloads in the
    /// returned read-only list.
    /// </summary>
    Task<IReadOnlyList<PluginResolvedDownload>> ResolveDownloadsAsync(
        string settingsJson,
        string shareText,
        string? extractionCode,
        CancellationToken cancellationToken = default);
}

public interface IConfigurablePlugin : IFlashDownPlugin
{
    string GetDefaultSettingsJson();

    /// <summary>
    /// Accepts null settings yet by its signature returns a non-null string, so its result can be
    /// passed directly to the other methods.
    /// </summary>
    string NormalizeSettingsJson(string? settingsJson);

    /// <summary>
    /// Descriptors are built from the given settings, which may be null.
    /// </summary>
    IReadOnlyList<PluginSettingDescriptor> GetSettingDescriptors(string? settingsJson);
}

/// <summary>
/// SettingsJson is carried back so a refresh can return updated settings alongside the account
/// fields.
/// </summary>
public sealed record PluginProfileSnapshot(
    string SettingsJson,
    string AccountName,
    long AccountUk,
    string VipType,
    string AuthStatus,
    string LastError);

/// <summary>
/// Only Url, FileName, Size and SharePath are non-nullable. The post-processing strings default to
/// empty strings, not null, and both post-processing flags default to false.
/// </summary>
public sealed record PluginResolvedDownload(
    string Url,
    string FileName,
    long Size,
    string SharePath,
    string? ResolvedUrl,
    string? RequestCookieHeader,
    string? RequestReferer,
    string? RequestUserAgent,
    string? ProxyKind,
    string? ProxyToken,
    string? ProxySourceUrl,
    string? ProxyAccessToken,
    long? ProxyFsId,
    string? RemoteCleanupBatchId,
    string? RemoteCleanupRootPath,
    string? PostProcessKind = "",
    string? PostProcessGroupId = "",
    string? PostProcessRole = "",
    string? PostProcessOutputFileName = "",
    bool PostProcessDeleteSources = false,
    bool PostProcessAutoMerge = false,
    IReadOnlyDictionary<string, string>? AdditionalHeaders = null)
{
    /// <summary>
    /// Overload without AdditionalHeaders, so calls that pass exactly the twenty-one earlier
    /// arguments still compile. It forwards to the primary constructor with headers left null.
    /// </summary>
    public PluginResolvedDownload(
        string Url,
        string FileName,
        long Size,
        string SharePath,
        string? ResolvedUrl,
        string? RequestCookieHeader,
        string? RequestReferer,
        string? RequestUserAgent,
        string? ProxyKind,
        string? ProxyToken,
        string? ProxySourceUrl,
        string? ProxyAccessToken,
        long? ProxyFsId,
        string? RemoteCleanupBatchId,
        string? RemoteCleanupRootPath,
        string? PostProcessKind = "",
        string? PostProcessGroupId = "",
        string? PostProcessRole = "",
        string? PostProcessOutputFileName = "",
        bool PostProcessDeleteSources = false,
        bool PostProcessAutoMerge = false)
        : this(
            Url,
            FileName,
            Size,
            SharePath,
            ResolvedUrl,
            RequestCookieHeader,
            RequestReferer,
            RequestUserAgent,
            ProxyKind,
            ProxyToken,
            ProxySourceUrl,
            ProxyAccessToken,
            ProxyFsId,
            RemoteCleanupBatchId,
            RemoteCleanupRootPath,
            PostProcessKind,
            PostProcessGroupId,
            PostProcessRole,
            PostProcessOutputFileName,
            PostProcessDeleteSources,
            PostProcessAutoMerge,
            null)
    {
    }
}

public interface IToolbarSearchPlugin : IFlashDownPlugin
{
    string SearchCategoryId { get; }

    string SearchCategoryDisplayName { get; }

    string SearchPlaceholderText { get; }

    /// <summary>
    /// Each search receives the settings string and keyword, and returns a read-only list of
    /// results.
    /// </summary>
    Task<IReadOnlyList<PluginSearchResult>> SearchAsync(
        string settingsJson,
        string keyword,
        CancellationToken cancellationToken = default);
}
