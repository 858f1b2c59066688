namespace PelviTro.Application.Abstractions;

/// <summary>Generic HTTP shim for provider gateways; implementations add client resilience.</summary>
public interface IHttpMessageTransport
{
    /// <summary>Execute one request. Non-success responses are RETURNED, not thrown.</summary>
    Task<HttpMessageResponse> SendAsync(HttpMessageRequest request, CancellationToken ct = default);
}

/// <summary>Body content type. Form = url-encoded; Json = application/json.</summary>
public enum HttpBodyKind { Form, Json }
