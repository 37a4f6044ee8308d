using System.Net.Http.Headers;

namespace FendaVio.App.Services;

/// <summary>
/// Adds the signed-in user's bearer token to API calls. HttpClientFactory builds handlers in a scope of their own,
/// so the token comes from SecureStorage (shared with MauiAuthenticationStateProvider), not from a provider instance.
/// Requests that already carry an Authorization header, and calls made while signed out, pass through unchanged.
/// </summary>
public class AuthorizationHeaderHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Headers.Authorization is null
            && await SecureStorage.Default.GetAsync(MauiAuthenticationStateProvider.TokenKey) is { Length: > 0 } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
