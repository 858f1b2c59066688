using System;
using System.Collections.Generic;

namespace PelviTro.Shared.Contracts;

/// <summary>
/// Connection info a desktop instance needs to talk to the cloud's
/// /api/sync/* endpoints.
/// </summary>
public sealed record SyncConnection(string Url, string RefreshToken);

/// <summary>
/// Strongly typed result for POST /api/sync/connect.
/// </summary>
public sealed record SyncConnectResult(
    bool           Ok,
    string?        RefreshToken,
    string?        Error,
    string?        DisplayName = null,
    string?        RoleKey     = null,
    Guid?          UserId      = null,
    Guid?          ClinicId    = null);

/// <summary>
/// Strongly typed result for POST /api/sync/push.
/// </summary>
public sealed record SyncPushResult(
    bool   Ok,
    int    Applied,
    int    Skipped,
    string? NewRefreshToken,
    string? Error);

/// <summary>
/// Strongly typed result for POST /api/sync/pull.
/// </summary>
public sealed record SyncPullResult(
    bool                         Ok,
    IReadOnlyList<ChangeRow>     Changes,
    string?                      NewRefreshToken,
    string?                      Error);
