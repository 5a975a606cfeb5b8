/*
 * Tests the plug-in against a StandInSite HTTP server, which IClassFixture creates once and shares
 * across every test in the class. The tests cover link recognition, authorization that needs no
 * account, and settings normalisation. They also cover download resolution: split video and audio
 * streams with merge metadata, single-file results, playlist naming and errors. Resolve embeds a
 * page URL of that site inside surrounding share text, so every resolve also exercises finding the
 * link.
 */
using FlashDown.Plugin.Abstractions;
using Xunit;

namespace FlashDown.ShortVideo.Plugin.Tests;

public sealed class ShortVideoShareDownloadPluginTests(StandInSite site) : IClassFixture<StandInSite>
{
    private readonly IShareDownloadPlugin plugin = new ShortVideoShareDownloadPlugin();

    /// <summary>
    /// Only links with a scheme on the platform hosts count; a lookalike host, a platform name
    /// inside a query string, and a link without http are all rejected. None of these texts yields
    /// a password.
    /// </summary>
    [Theory]
    [InlineData("7.9 复制打开抖音，看看 https://v.douyin.com/AbC123/ 复制此链接", true)]
    [InlineData("【视频】https://b23.tv/xYz9复制打开", true)]
    [InlineData("https://www.bilibili.com/video/BV1xx411c7mD", true)]
    [InlineData("https://www.iesdouyin.com/share/video/1/", true)]
    [InlineData("TikTok https://vm.tiktok.com/ZM123/", true)]
    [InlineData("https://notbilibili.com/video/1", false)]
    [InlineData("https://example.com/?u=tiktok.com", false)]
    [InlineData("bilibili.com/video/1 没有协议", false)]
    public void RecognisesPlatformLinksInShareText(string shareText, bool expected)
    {
        Assert.Equal(expected, plugin.CanHandle(shareText));
        Assert.Null(plugin.TryExtractPassword(shareText));
    }

    [Fact]
    public async Task SignInAndProfileNeedNoAccountAndNormaliseSettings()
    {
        var session = await plugin.BeginAuthorizationAsync(null!);
        // The old LastError "旧错误" must come back as an empty string once authorization completes.
        var status = await plugin.CompleteAuthorizationAsync("""{"AuthStatus":"","LastError":"旧错误"}""", session.DeviceCode);
        // " audio " is expected back trimmed as "audio", and the negative height -5 as 0.
        var profile = await plugin.RefreshProfileAsync("""{"LastMode":" audio ","MaxVideoHeight":-5}""");

        Assert.Equal("无需授权", ReadSettings(session.SettingsJson).AuthStatus);
        Assert.True(status.IsSuccess);
        Assert.False(status.IsPending);
        Assert.Equal(string.Empty, ReadSettings(status.SettingsJson).LastError);
        Assert.Equal("无需登录", profile.VipType);
        Assert.Equal("无需授权", profile.AuthStatus);
        var settings = ReadSettings(profile.SettingsJson);
        Assert.Equal("audio", settings.LastMode);
        Assert.Equal(0, settings.MaxVideoHeight);
    }

    [Fact]
    public async Task ResolvesSplitStreamsUnderTheHeightCapForMerging()
    {
        var cookies = Path.GetTempFileName();
        File.WriteAllText(cookies, "# Netscape HTTP Cookie File\n127.0.0.1\tFALSE\t/\tFALSE\t0\tsession\tabc123\n");
        var settingsJson = $$"""{"MaxVideoHeight":720,"DeleteSourceAfterMerge":false,"CookieFilePath":"{{cookies}}"}""";

        // With MaxVideoHeight 720, the test expects video-720.mp4 from clip.mpd plus its separate
        // audio track.
        var downloads = await Resolve(settingsJson, "clip.mpd");

        Assert.Equal(2, downloads.Count);
        var video = downloads[0];
        var audio = downloads[1];
        Assert.Equal(site.BaseUrl + "video-720.mp4", video.Url);
        Assert.Equal(video.Url, video.ResolvedUrl);
        Assert.Equal("clip.video.mp4", video.FileName);
        Assert.Equal(site.BaseUrl + "audio.m4a", audio.Url);
        Assert.Equal("clip.audio.m4a", audio.FileName);
        // Video comes first and audio second, and both share the group "clip" and the merged
        // output "clip.mp4".
        Assert.Equal(["video", "audio"], downloads.Select(item => item.PostProcessRole));
        Assert.All(downloads, item =>
        {
            Assert.Equal(site.BaseUrl + "clip.mpd", item.SharePath);
            Assert.Equal("merge", item.PostProcessKind);
            Assert.Equal("clip", item.PostProcessGroupId);
            Assert.Equal("clip.mp4", item.PostProcessOutputFileName);
            Assert.False(item.PostProcessDeleteSources);
            Assert.True(item.PostProcessAutoMerge);
            // The cookie and user agent travel in their own fields, and the AdditionalHeaders
            // checks below make sure they are not duplicated there.
            Assert.Equal("session=abc123", item.RequestCookieHeader);
            Assert.StartsWith("Mozilla/", item.RequestUserAgent);
            Assert.Contains("Accept", item.AdditionalHeaders!.Keys);
            Assert.DoesNotContain("User-Agent", item.AdditionalHeaders.Keys);
            Assert.DoesNotContain("Cookie", item.AdditionalHeaders.Keys);
        });
    }

    /// <summary>
    /// Turning off split streams gives the muxed 360 file, and LastMode "AUDIO" in capitals still
    /// selects audio mode; neither case gets merge post-processing.
    /// </summary>
    [Theory]
    [InlineData("""{"PreferSplitVideoStreams":false}""", "muxed-360.mp4", "clip.mp4")]
    [InlineData("""{"LastMode":"AUDIO"}""", "audio.m4a", "clip.m4a")]
    public async Task ResolvesOneFileWithoutSplitStreamsOrInAudioMode(string settingsJson, string stream, string fileName)
    {
        var download = Assert.Single(await Resolve(settingsJson, "clip.mpd"));

        Assert.Equal(site.BaseUrl + stream, download.Url);
        Assert.Equal(fileName, download.FileName);
        Assert.Equal(string.Empty, download.PostProcessKind);
        Assert.Equal(string.Empty, download.PostProcessOutputFileName);
    }

    [Fact]
    public async Task ResolvesEachVideoOfAPlaylistWithSafeFileNames()
    {
        // page.html lists two videos; each file name is built from the playlist title with a
        // "(1)", "(2)" index.
        var downloads = await Resolve(null, "page.html");

        Assert.Equal([site.BaseUrl + "first.mp4", site.BaseUrl + "second.mp4"], downloads.Select(item => item.Url));
        Assert.Equal(["短视频合集_ 第一期 (1).mp4", "短视频合集_ 第一期 (2).mp4"], downloads.Select(item => item.FileName));
    }

    [Fact]
    public async Task ReportsShareTextWithoutLinkAndYtdlpErrors()
    {
        // Text without any link must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => plugin.ResolveDownloadsAsync(null!, "只有文字 没有链接", null));
        // missing.html does not exist, so StandInSite answers 404, and the plug-in's error message
        // must carry that code.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Resolve(null, "missing.html"));
        Assert.Contains("404", error.Message);
    }

    private Task<IReadOnlyList<PluginResolvedDownload>> Resolve(string? settingsJson, string page)
    {
        // BaseUrl ends in "/", so the page name is appended directly; no password is passed.
        return plugin.ResolveDownloadsAsync(settingsJson!, $"看看这个视频 {site.BaseUrl}{page} 复制此链接", null);
    }

    private static SettingsView ReadSettings(string json)
    {
        return System.Text.Json.JsonSerializer.Deserialize<SettingsView>(json)!;
    }

    /// <summary>
    /// Deserialisation fills only these four properties and ignores the rest; names must match the
    /// JSON exactly.
    /// </summary>
    private sealed record SettingsView(string AuthStatus, string LastMode, string LastError, int MaxVideoHeight);
}
