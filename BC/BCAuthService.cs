/*
 * Obtains OAuth2 client-credential access tokens from the Microsoft identity platform token
 * endpoint for a tenant setup and keeps them in a process-wide cache. GetAccessTokenAsync builds a
 * key from tenant, client and scope, and returns the cached token while it is unexpired. Otherwise
 * it posts a form-encoded token request, stores the new token with an adjusted expiry and returns
 * it. HTTP errors and exceptions raised while requesting are recorded on the returned LoginResult
 * instead of being thrown.
 */
using BC.Interface;
using BC.Response;
using Microsoft.Extensions.Configuration;
using Shared.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BC
{
    /// <summary>
    /// Acquires and caches OAuth2 access tokens for Business Central.
    /// SaaS uses the api.businesscentral .default scope, on-prem uses a custom scope.
    /// </summary>
    public class BCAuthService : IBCAuthService
    {
        private readonly HttpClient _httpClient;

        private const string DefaultLoginUrl = "https://login.microsoftonline.com/";
        /// <summary>
        /// Token endpoint template; the placeholder is replaced with the tenant's AAD tenant id
        /// before each request.
        /// </summary>
        private const string Authority = "{AadTenantId}/oauth2/v2.0/token";
        private const string SaaSScope = "https://api.businesscentral.dynamics.com/.default";

        // No refresh-token logic is required because a new token is requested
        // each time the cached one expires.
        private static readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresAt)> _tokenCache = new();
        /// <summary>
        /// Safety margin subtracted from every token lifetime before it is cached.
        /// </summary>
        private static readonly TimeSpan _expiryBuffer = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The sign-in host from the setting "BusinessCentral:LoginUrl", the real one when unset.
        /// </summary>
        private readonly string _loginUrl;

        public BCAuthService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _loginUrl = configuration["BusinessCentral:LoginUrl"] ?? DefaultLoginUrl;
        }

        public async Task<LoginResult> GetAccessTokenAsync(TenantSetup tenantSetup)
        {
            string scope = GetScope(tenantSetup);
            // The key keeps tokens apart per tenant, client and scope, so an on-prem and a SaaS
            // setup for the same client never share a token; the client secret is not part of the
            // key.
            string cacheKey = $"{tenantSetup.AADTenantId}:{tenantSetup.ClientId}:{scope}";

            // A cache hit returns a LoginResult that carries only the token, and no HTTP call is
            // made.
            if (_tokenCache.TryGetValue(cacheKey, out var cached) && DateTime.UtcNow < cached.ExpiresAt)
            {
                return new LoginResult { AccessToken = cached.Token };
            }

            var loginResult = new LoginResult();
            try
            {
                Uri requestUri = new(_loginUrl + Authority.Replace("{AadTenantId}", tenantSetup.AADTenantId));
                FormUrlEncodedContent content = new(new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", tenantSetup.ClientId },
                    { "client_secret", tenantSetup.ClientSecret },
                    { "scope", scope }
                });

                HttpResponseMessage response = await _httpClient.PostAsync(requestUri, content);
                string responseContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var login = BCResponseReader.Deserialize<LoginValid>(responseContent);
                    if (login == null || string.IsNullOrWhiteSpace(login.access_token))
                    {
                        loginResult.SetHttpError(response, responseContent,
                            $"Token endpoint returned no access token. {BCResponseReader.DescribeHttpFailure(response, responseContent)}");
                        return loginResult;
                    }
                    loginResult.AccessToken = login.access_token;
                    // Treats the token as expired 60 seconds early: expires_in 3600 caches it
                    // until now plus 3540 seconds. An expires_in of 60 or less gives a time
                    // already past, so such a token is never served from the cache.
                    DateTime expiresAt = DateTime.UtcNow.AddSeconds(login.expires_in) - _expiryBuffer;
                    // The indexer overwrites any earlier entry for the key; concurrent callers
                    // that both miss will each fetch, and the last write wins.
                    _tokenCache[cacheKey] = (login.access_token, expiresAt);
                }
                else
                {
                    LoginError? error = BCResponseReader.Deserialize<LoginError>(responseContent);
                    // Prefers the endpoint's error_description; when the body is not a LoginError
                    // or lacks that field, a generic description of the HTTP failure is used
                    // instead.
                    string message = string.IsNullOrWhiteSpace(error?.error_description)
                        ? BCResponseReader.DescribeHttpFailure(response, responseContent)
                        : error.error_description;
                    loginResult.SetHttpError(response, responseContent, message);
                }
            }
            catch (Exception ex)
            {
                // Network faults, invalid URIs and parsing exceptions during the request end here,
                // so the caller receives an error result.
                loginResult.SetError(ex);
            }
            return loginResult;
        }

        private static string GetScope(TenantSetup tenantSetup)
        {
            // On-prem setups use their own configured scope, trimmed of surrounding whitespace;
            // all others use the fixed SaaS default scope.
            return tenantSetup.IsOnPrem ? tenantSetup.Scope.Trim() : SaaSScope;
        }
    }
}
