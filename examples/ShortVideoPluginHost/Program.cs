/*
 * Runs one share text through the plug-in's whole sequence from the command line: begin and
 * complete authorization, refresh the profile, extract a password, then resolve downloads and
 * print each as JSON. Each step is given the SettingsJson returned by the step before, so settings
 * the plug-in changes carry forward. The exit code is 2 when no share text is given, 1 when the
 * plug-in throws InvalidOperationException, and 0 otherwise.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using FlashDown.Plugin.Abstractions;
using FlashDown.ShortVideo.Plugin;

// Example host: does the part of the download manager that loads the plug-in and runs its jobs.
if (args.Length == 0)
{
    Console.Error.WriteLine("用法：ShortVideoPluginHost <分享文本> [设置 JSON 文件]");
    return 2;
}

var shareText = args[0];
var settingsJson = args.Length > 1 ? File.ReadAllText(args[1]) : null;
IShareDownloadPlugin plugin = new ShortVideoShareDownloadPlugin();
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

try
{
    Console.WriteLine($"插件：{plugin.DisplayName} ({plugin.PluginId})");
    Console.WriteLine($"可处理：{plugin.CanHandle(shareText)}");

    // settingsJson is null when no settings file is given; the tests pass null here too.
    var session = await plugin.BeginAuthorizationAsync(settingsJson!);
    var status = await plugin.CompleteAuthorizationAsync(session.SettingsJson, session.DeviceCode);
    Console.WriteLine($"授权：{status.Message}");

    var profile = await plugin.RefreshProfileAsync(status.SettingsJson);
    Console.WriteLine($"账号：{profile.AccountName}  会员：{profile.VipType}  状态：{profile.AuthStatus}");

    var password = plugin.TryExtractPassword(shareText);
    Console.WriteLine($"提取码：{password ?? "无"}");

    // Uses the settings from the profile refresh, the last ones the plug-in returned.
    var downloads = await plugin.ResolveDownloadsAsync(profile.SettingsJson, shareText, password);
    foreach (var download in downloads)
    {
        Console.WriteLine(JsonSerializer.Serialize(download, jsonOptions));
    }

    return 0;
}
catch (InvalidOperationException exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
