using System.Net;
using FendaVio.Shared.Exceptions;

namespace FendaVio.App.Services;

/// <summary>
/// Retries idempotent requests (GET, HEAD) on transient failures: a network error, 408 or 5xx, a few times with a
/// short backoff. HTTP 426 Upgrade Required means this app version is no longer supported: it throws
/// UpdateRequiredException, which AppErrorBoundary shows as the update screen.
/// </summary>
public class ResilientHttpHandler : DelegatingHandler
{
    private const int MaxRetries = 3;
    private static readonly TimeSpan BaseDelay = TimeSpan.FromMilliseconds(200);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var idempotent = request.Method == HttpMethod.Get || request.Method == HttpMethod.Head;
        for (var attempt = 0; ; attempt++)
        {
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException) when (idempotent && attempt < MaxRetries)
            {
                await Task.Delay(BaseDelay * (1 << attempt), cancellationToken);
                continue;
            }

            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                var message = await response.Content.ReadAsStringAsync(cancellationToken);
                response.Dispose();
                throw string.IsNullOrWhiteSpace(message) ? new UpdateRequiredException() : new UpdateRequiredException(message);
            }

            var transient = response.StatusCode == HttpStatusCode.RequestTimeout || (int)response.StatusCode >= 500;
            if (!transient || !idempotent || attempt >= MaxRetries) return response;

            response.Dispose();
            await Task.Delay(BaseDelay * (1 << attempt), cancellationToken);
        }
    }
}
