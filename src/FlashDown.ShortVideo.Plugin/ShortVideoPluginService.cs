/*
 * Turns pasted share text into download descriptors by running yt-dlp as a child process and
 * parsing its JSON output. CanHandle only checks whether any URL in the text is on one of three
 * host lists. ResolveDownloadsAsync takes the first URL found and builds a yt-dlp format selector
 * and per-site header options from the settings. A playlist's object entries, or else the single
 * root object, each become either one plain download or a video and audio pair tagged for a later
 * merge. Headers that yt-dlp reports for each stream are split into dedicated user agent, referer
 * and cookie fields, with the rest kept as additional headers.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlashDown.ShortVideo.Plugin;

/// <summary>
/// Chosen from the stored LastMode setting; Audio makes yt-dlp select a best-audio format instead
/// of video.
/// </summary>
internal enum ShortVideoDownloadMode
{
    Video,
    Audio
}

internal sealed record ShortVideoResolveRequest(Uri Url, ShortVideoDownloadMode Mode);

/// <summary>
/// Result of resolving one stream; every string defaults to empty rather than null, so a value
/// yt-dlp omitted reads as empty.
/// </summary>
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

    /// <summary>
    /// Holds the stream's http_headers minus User-Agent, Referer and Cookie, which CreateDownload
    /// moves into their own properties; keys compare case-insensitively.
    /// </summary>
    public IReadOnlyDictionary<string, string> AdditionalHeaders { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set to merge only for the two halves of a split stream; for a single-file download this and
    /// the group, role and output name stay empty.
    /// </summary>
    public string PostProcessKind { get; init; } = string.Empty;

    public string PostProcessGroupId { get; init; } = string.Empty;

    public string PostProcessRole { get; init; } = string.Empty;

    public string PostProcessOutputFileName { get; init; } = string.Empty;

    public bool PostProcessDeleteSources { get; init; }

    public bool PostProcessAutoMerge { get; init; }
}

internal static class ShortVideoPluginService
{
    /// <summary>
    /// Matches http or https followed by URL-legal ASCII characters, so a link ends at the first
    /// character outside the set, such as whitespace, a double quote or any non-ASCII text around
    /// it.
    /// </summary>
    private static readonly Regex LinkPattern = new(
        @"https?://[A-Za-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] BilibiliDomains = ["bilibili.com", "b23.tv"];

    private static readonly string[] DouyinDomains = ["douyin.com", "iesdouyin.com"];

    private static readonly string[] TiktokDomains = ["tiktok.com"];

    /// <summary>
    /// Each of these characters in a title is replaced with an underscore before the title becomes
    /// a file name.
    /// </summary>
    private const string ForbiddenFileNameChars = "\\/:*?\"<>|";

    /// <summary>
    /// Returns true when any link in the input is on one of the three domain lists. FindLinks is
    /// lazy, so Any stops at the first hit.
    /// </summary>
    public static bool CanHandle(string input)
    {
        return FindLinks(input).Any(link => IsOnDomains(link, BilibiliDomains)
            || IsOnDomains(link, DouyinDomains)
            || IsOnDomains(link, TiktokDomains));
    }

    public static async Task<IReadOnlyList<ShortVideoResolvedDownload>> ResolveDownloadsAsync(
        string? settingsJson,
        string shareText,
        CancellationToken cancellationToken)
    {
        var settings = ShortVideoPluginSettings.FromJson(settingsJson);
        // Only the first link is used, and it is not checked against the domain lists here, so an
        // unrelated URL placed first is the one that gets resolved.
        var link = FindLinks(shareText).FirstOrDefault()
            ?? throw new InvalidOperationException("分享内容中没有找到视频链接。");
        // Any LastMode other than audio, compared case-insensitively, falls back to video.
        var mode = string.Equals(settings.LastMode, "audio", StringComparison.OrdinalIgnoreCase)
            ? ShortVideoDownloadMode.Audio
            : ShortVideoDownloadMode.Video;
        var request = new ShortVideoResolveRequest(link, mode);

        // Empty or invalid yt-dlp output makes JsonDocument.Parse throw a JsonException.
        using var document = JsonDocument.Parse(await RunYtdlpAsync(settings, request, cancellationToken));
        var root = document.RootElement;
        var results = new List<ShortVideoResolvedDownload>();
        // A playlist result carries an entries array; entries that are not objects are skipped,
        // and each object entry adds one or two downloads.
        if (root.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in entries.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.Object))
            {
                AddVideoDownloads(results, entry, settings);
            }
        }
        else
        {
            AddVideoDownloads(results, root, settings);
        }

        return results;
    }

    /// <summary>
    /// Matches that Uri.TryCreate cannot parse as absolute URIs are dropped without error.
    /// </summary>
    private static IEnumerable<Uri> FindLinks(string text)
    {
        foreach (Match match in LinkPattern.Matches(text))
        {
            if (Uri.TryCreate(match.Value, UriKind.Absolute, out var uri))
            {
                yield return uri;
            }
        }
    }

    private static bool IsOnDomains(Uri link, string[] domains)
    {
        return domains.Any(domain => link.Host.Equals(domain, StringComparison.OrdinalIgnoreCase)
            || link.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<string> RunYtdlpAsync(
        ShortVideoPluginSettings settings,
        ShortVideoResolveRequest request,
        CancellationToken cancellationToken)
    {
        // A MaxVideoHeight of 0 adds no filter; a value of 720 gives [height<=720].
        var height = settings.MaxVideoHeight > 0 ? $"[height<={settings.MaxVideoHeight}]" : string.Empty;
        // Audio mode asks for the best audio, falling back to the best single file. With split
        // streams preferred and a height of 720, the selector is
        // bv[height<=720]+ba/b[height<=720], which falls back to a combined file. Otherwise a
        // combined file comes first and merged video plus audio is the fallback.
        var selector = request.Mode == ShortVideoDownloadMode.Audio
            ? "ba/b"
            : settings.PreferSplitVideoStreams
                ? $"bv{height}+ba/b{height}"
                : $"b{height}/bv{height}+ba";

        // A blank path runs yt-dlp from PATH. UseShellExecute must be false for the output
        // redirection to work.
        var startInfo = new ProcessStartInfo(string.IsNullOrWhiteSpace(settings.YtdlpPath) ? "yt-dlp" : settings.YtdlpPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The -J option prints the full info JSON to stdout without downloading anything.
        var arguments = new List<string> { "-J", "--no-warnings", "-f", selector };
        AddOption(arguments, "--cookies-from-browser", settings.CookiesFromBrowser);
        AddOption(arguments, "--cookies", settings.CookieFilePath);
        AddOption(arguments, "--ffmpeg-location", settings.FfmpegPath);
        // The site branches are exclusive and checked in this order. A host on none of the lists
        // gets only the shared cookie and ffmpeg options, and each option is left out when its
        // setting is blank.
        if (IsOnDomains(request.Url, BilibiliDomains))
        {
            AddOption(arguments, "--add-header", CookieHeaderArgument(settings.BilibiliCookieHeader));
        }
        else if (IsOnDomains(request.Url, DouyinDomains))
        {
            AddOption(arguments, "--add-header", CookieHeaderArgument(settings.DouyinCookieHeader));
            AddOption(arguments, "--user-agent", settings.DouyinRequestUserAgent);
            AddOption(arguments, "--referer", settings.DouyinRequestReferer);
        }
        else if (IsOnDomains(request.Url, TiktokDomains))
        {
            AddOption(arguments, "--add-header", CookieHeaderArgument(settings.TiktokCookieHeader));
            AddOption(arguments, "--user-agent", settings.TiktokRequestUserAgent);
            AddOption(arguments, "--referer", settings.TiktokRequestReferer);
        }

        // The URL goes last. ArgumentList passes each item as its own argument, so a value
        // containing spaces stays one argument.
        arguments.Add(request.Url.AbsoluteUri);
        arguments.ForEach(startInfo.ArgumentList.Add);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("无法启动 yt-dlp。");
        // Both pipes are drained concurrently before the wait; otherwise a full output buffer
        // could block yt-dlp, and the wait would never finish.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree stops yt-dlp and any children it started from outliving a
            // cancelled request, and the rethrow keeps the cancellation visible to the caller.
            process.Kill(entireProcessTree: true);
            throw;
        }

        if (process.ExitCode != 0)
        {
            // A non-zero exit code reports yt-dlp's trimmed stderr inside the exception message.
            throw new InvalidOperationException($"yt-dlp 解析失败：{(await error).Trim()}");
        }

        return await output;
    }

    /// <summary>
    /// Adds the name and the trimmed value as two separate arguments, or nothing when the value is
    /// null, empty or whitespace.
    /// </summary>
    private static void AddOption(List<string> arguments, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            arguments.Add(name);
            arguments.Add(value.Trim());
        }
    }

    /// <summary>
    /// Produces the Name:Value form for --add-header, such as Cookie:a=1. A blank cookie gives an
    /// empty string, which AddOption then skips, so no bare --add-header is ever added.
    /// </summary>
    private static string CookieHeaderArgument(string cookieHeader)
    {
        return string.IsNullOrWhiteSpace(cookieHeader) ? string.Empty : $"Cookie:{cookieHeader.Trim()}";
    }

    /// <summary>
    /// Titles are sanitized character by character, so a/b:c becomes a_b_c.
    /// </summary>
    private static void AddVideoDownloads(
        List<ShortVideoResolvedDownload> results,
        JsonElement video,
        ShortVideoPluginSettings settings)
    {
        var title = string.Concat(GetString(video, "title")
            .Select(character => ForbiddenFileNameChars.Contains(character) ? '_' : character));
        var sharePath = GetString(video, "webpage_url");
        // Exactly two requested_formats means yt-dlp picked a video and audio pair. Both halves
        // share the video id as their group id, and vcodec none marks the audio role. For a title
        // Clip with an m4a audio stream and an mp4 container, this gives Clip.audio.m4a and a
        // merged output of Clip.mp4.
        if (video.TryGetProperty("requested_formats", out var formats)
            && formats.ValueKind == JsonValueKind.Array
            && formats.GetArrayLength() == 2)
        {
            foreach (var format in formats.EnumerateArray())
            {
                var role = GetString(format, "vcodec") == "none" ? "audio" : "video";
                results.Add(CreateDownload(
                    stream: format,
                    fileName: $"{title}.{role}.{GetString(format, "ext")}",
                    sharePath: sharePath,
                    postProcessKind: "merge",
                    groupId: GetString(video, "id"),
                    role: role,
                    outputFileName: $"{title}.{GetString(video, "ext")}",
                    deleteSources: settings.DeleteSourceAfterMerge,
                    autoMerge: settings.AutoMergeStreams));
            }

            // Returning here keeps the pair from also being added as a single download.
            return;
        }

        // Any other shape, including a combined format, downloads the top-level url directly with
        // no post-processing.
        results.Add(CreateDownload(
            stream: video,
            fileName: $"{title}.{GetString(video, "ext")}",
            sharePath: sharePath,
            postProcessKind: string.Empty,
            groupId: string.Empty,
            role: string.Empty,
            outputFileName: string.Empty,
            deleteSources: false,
            autoMerge: false));
    }

    private static ShortVideoResolvedDownload CreateDownload(
        JsonElement stream,
        string fileName,
        string sharePath,
        string postProcessKind,
        string groupId,
        string role,
        string outputFileName,
        bool deleteSources,
        bool autoMerge)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (stream.TryGetProperty("http_headers", out var httpHeaders) && httpHeaders.ValueKind == JsonValueKind.Object)
        {
            foreach (var header in httpHeaders.EnumerateObject())
            {
                // ToString gives the raw text for JSON strings and the JSON text for other kinds.
                // A later name that differs only in case overwrites an earlier one.
                headers[header.Name] = header.Value.ToString();
            }
        }

        // Removing a header while reading it keeps the three dedicated headers out of
        // AdditionalHeaders; a missing header yields an empty string.
        string TakeHeader(string name)
        {
            return headers.Remove(name, out var value) ? value : string.Empty;
        }

        // Url and ResolvedUrl both receive the direct stream URL reported by yt-dlp.
        var url = GetString(stream, "url");
        return new ShortVideoResolvedDownload
        {
            Url = url,
            FileName = fileName,
            Size = GetSize(stream),
            SharePath = sharePath,
            ResolvedUrl = url,
            RequestUserAgent = TakeHeader("User-Agent"),
            RequestReferer = TakeHeader("Referer"),
            RequestCookieHeader = TakeHeader("Cookie"),
            AdditionalHeaders = headers,
            PostProcessKind = postProcessKind,
            PostProcessGroupId = groupId,
            PostProcessRole = role,
            PostProcessOutputFileName = outputFileName,
            PostProcessDeleteSources = deleteSources,
            PostProcessAutoMerge = autoMerge
        };
    }

    /// <summary>
    /// Prefers the exact filesize, then the estimate, and returns 0 when neither is a number.
    /// GetDouble accepts fractional estimates, and the cast then truncates them.
    /// </summary>
    private static long GetSize(JsonElement stream)
    {
        foreach (var name in new[] { "filesize", "filesize_approx" })
        {
            if (stream.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number)
            {
                return (long)value.GetDouble();
            }
        }

        return 0;
    }

    /// <summary>
    /// A missing property or a JSON null gives an empty string. Other kinds come back as their JSON
    /// text, so a numeric id of 123 becomes the string 123.
    /// </summary>
    private static string GetString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ToString()
            : string.Empty;
    }
}
