using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using BC.Interface;
using BC.Response;
using Shared.Model;

namespace BC;

/// <summary>
/// Business Central authentication using the OAuth2 <b>client credentials</b> flow.
///
/// This is a server-to-server flow: no user ever signs in. The application
/// authenticates with an app registration (<see cref="TenantSetup.ClientId"/>
/// plus <see cref="TenantSetup.ClientSecret"/>) against the tenant's own Azure AD token
/// endpoint and requests a token for the Business Central API.
/// </summary>
public class BCAuthService : IBCAuthService
{
    /// <summary>
    /// Access tokens are reused until this close to expiry, so a call that starts just
    /// before a token expires does not fail mid way through.
    /// </summary>
    private static readonly TimeSpan _expiryBuffer = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Tokens are cached per tenant and client, so several consecutive calls (for example
    /// reading every table) share one token request instead of authenticating each time.
    ///
    /// This cache lives for the lifetime of the process. A token is reused until close to
    /// expiry and then a new one is fetched, so there is no risk of returning a token that
    /// has already expired. Concurrent access is safe because the dictionary is a
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresAtUtc)> _tokenCache = new();

    private readonly HttpClient _httpClient;

    private const string Authority = "https://login.microsoftonline.com/{AadTenantId}/oauth2/v2.0/token";

    /// <summary>
    /// Creates the service around the shared <see cref="HttpClient"/>.
    /// </summary>
    public BCAuthService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<LoginResult> GetAccessTokenAsync(TenantSetup tenantSetup)
    {
        // The key joins tenant and client id, so two app registrations on one tenant each keep
        // their own token.
        string cacheKey = $"{tenantSetup.AADTenantId}:{tenantSetup.ClientId}";

        // A cached token is used only while the buffered expiry is still ahead. An expired entry
        // is never removed, only overwritten by the next successful request.
        if (_tokenCache.TryGetValue(cacheKey, out var cached) && DateTime.UtcNow < cached.ExpiresAtUtc)
            return new LoginResult { AccessToken = cached.Token };

        LoginResult loginResult = new();

        try
        {
            // Authority is a template; only the tenant id is put in, so each tenant signs in
            // against its own token endpoint.
            var uri = new Uri(Authority.Replace("{AadTenantId}", tenantSetup.AADTenantId));

            FormUrlEncodedContent formContent = new(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = tenantSetup.ClientId,
                ["client_secret"] = tenantSetup.ClientSecret,
                ["scope"] = "https://api.businesscentral.dynamics.com/.default"
            });
            HttpResponseMessage response = await _httpClient.PostAsync(uri, formContent);
            string json = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                LoginValid? validResponse = BCResponseReader.Deserialize<LoginValid>(json);
                // A success status with no usable token is still a failure, and nothing is cached
                // for it.
                if (validResponse == null || string.IsNullOrWhiteSpace(validResponse.access_token))
                {
                    loginResult.SetHttpError(response, json,
                        $"Token endpoint returned no access token. {BCResponseReader.DescribeHttpFailure(response, json)}");
                    return loginResult;
                }

                loginResult.AccessToken = validResponse.access_token;

                // Example: with expires_in of 3600 the entry is kept for 3540 seconds, so the
                // cache treats the token as stale a minute before the server does.
                DateTime expiresAtUtc = DateTime.UtcNow.AddSeconds(validResponse.expires_in) - _expiryBuffer;
                _tokenCache[cacheKey] = (validResponse.access_token, expiresAtUtc);
            }
            else
            {
                LoginError? errorResponse = BCResponseReader.Deserialize<LoginError>(json);
                // The server's own error_description is preferred; when it is blank the status and
                // body are described instead.
                string detailedMessage = string.IsNullOrWhiteSpace(errorResponse?.error_description)
                    ? BCResponseReader.DescribeHttpFailure(response, json)
                    : errorResponse.error_description!;
                loginResult.SetHttpError(response, json, detailedMessage);
            }
        }
        catch (Exception ex)
        {
            // Failures are returned on the result rather than thrown, and leave the cache as it
            // was.
            loginResult.SetError(ex);
        }
        return loginResult;
    }
}
