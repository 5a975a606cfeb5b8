/*
 * Immutable records that carry plugin data: search hits, descriptions of configurable settings
 * with optional choice lists, and the values for a device-code style sign-in and its status.
 */
using System;
using System.Collections.Generic;

namespace FlashDown.Plugin.Abstractions;

public sealed record PluginSearchResult(
    string Title,
    string SourceName,
    string PageUrl,
    string ThumbnailUrl,
    string Code,
    string Description,
    string DownloadInput);

/// <summary>
/// Options defaults to null, so a setting with no fixed choices can leave it out.
/// </summary>
public sealed record PluginSettingDescriptor(
    string Key,
    string DisplayName,
    string Description,
    string Kind,
    string DefaultValue,
    IReadOnlyList<PluginSettingOption>? Options = null);

public sealed record PluginSettingOption(
    string Value,
    string DisplayName);

public sealed record PluginAuthSession(
    string SettingsJson,
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    string QrCodeUrl,
    DateTime? CreatedAtUtc,
    int IntervalSeconds,
    int ExpiresInSeconds);

/// <summary>
/// Profile is nullable and can be omitted with null.
/// </summary>
public sealed record PluginAuthStatus(
    string SettingsJson,
    bool IsPending,
    bool IsExpired,
    bool IsSuccess,
    string Message,
    PluginProfileSnapshot? Profile);
