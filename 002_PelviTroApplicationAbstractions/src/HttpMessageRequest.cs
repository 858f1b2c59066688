/*
 * Holds an HTTP request's URL, body kind, optional form or JSON body and credentials, plus the
 * reply's status code and body.
 */
using System.Collections.Generic;

namespace PelviTro.Application.Abstractions;

public sealed record HttpMessageRequest(
    string Url,
    HttpBodyKind BodyKind,
    IReadOnlyDictionary<string, string>? Form = null,
    string? JsonBody = null,
    string? BasicAuthUser = null,
    string? BasicAuthPassword = null,
    string? BearerToken = null);

public sealed record HttpMessageResponse(int StatusCode, string? Body)
{
    /// <summary>
    /// True only for 2xx codes: 204 passes, while 199 and 300 fail.
    /// </summary>
    public bool IsSuccess => StatusCode is >= 200 and < 300;
}
