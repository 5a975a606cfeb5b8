using System.Web;

namespace FlashDown.ShortVideo.Plugin;

internal sealed record ShortVideoResolveRequest(Uri Url, ShortVideoDownloadMode Mode);

internal sealed class ShortVideoResolvedDownload
{
    public string Url { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public long Size { get; init; }

    public string SharePath { get; init; } = string.Empty;

    public string ResolvedUrl { get; init; } = string.Empty;

    public string RequestCookieHeader { get; init; } = string.Empty;

    public string RequestReferer { get; init; } = string.Empty;

    public string RequestUserAgent { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> AdditionalHeaders { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string PostProcessKind { get; init; } = string.Empty;

    public string PostProcessGroupId { get; init; } = string.Empty;

    public string PostProcessRole { get; init; } = string.Empty;

    public string PostProcessOutputFileName { get; init; } = string.Empty;

    public bool PostProcessDeleteSources { get; init; }

    public bool PostProcessAutoMerge { get; init; }
}
