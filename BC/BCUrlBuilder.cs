/*
 * Builds Business Central URLs by joining template strings and then replacing their {Placeholder}
 * tokens. The environment part depends on the tenant: SaaS setups use the configured host plus
 * tenant and environment path, while on-prem setups use the tenant's BCBaseUrl. The query builders
 * append a $filter to an endpoint URI that already has a query string, since their text starts
 * with "&", such as one ending in ?company=... from GetBCAPIGetUrl. Only the position value is
 * percent-escaped; the other values are inserted as they are.
 */
using BC.Interface;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;

namespace BC
{
    public class BCUrlBuilder : IBCUrlBuilder
    {
        /// <summary>
        /// Used when the setting is absent. The trailing slash matters because EnvironmentPath is
        /// appended directly after it.
        /// </summary>
        private const string DefaultApiUrl = "https://api.businesscentral.dynamics.com/v2.0/";
        private const string EnvironmentPath = "{AadTenantId}/{EnvironmentName}";

        /// <summary>
        /// Path under the environment URL for bc2sql endpoints, with API version and endpoint name
        /// filled in per call.
        /// </summary>
        private const string BCBaseUrl = "/api/bc2sql/bc2sql/{ApiVersion}/{EndpointName}";

        private const string DefaultApiVersion = "v1.0";

        /// <summary>
        /// Path of the standard companies API, which is outside the bc2sql path.
        /// </summary>
        private const string StandardCompaniesUrl = "/api/v2.0/companies";

        /// <summary>
        /// The API host from the setting "BusinessCentral:ApiUrl", the real one when unset.
        /// </summary>
        private readonly string _apiUrl;

        public BCUrlBuilder(IConfiguration configuration)
        {
            // Only a missing key falls back to the default.
            _apiUrl = configuration["BusinessCentral:ApiUrl"] ?? DefaultApiUrl;
        }

        /// <summary>
        /// An on-prem setup's BCBaseUrl stands where the SaaS URLs have
        /// ".../v2.0/{AadTenantId}/{EnvironmentName}".
        /// </summary>
        private string EnvironmentUrl(Shared.Model.TenantSetup tenantSetup)
            => tenantSetup.IsOnPrem ? (tenantSetup.BCBaseUrl ?? "").TrimEnd('/') : _apiUrl + EnvironmentPath;

        /// <summary>
        /// The position clause is added only for a non-empty position. For example, table 18, page
        /// size 500 and position "a b" end in "...pageSize eq 500 and position eq 'a%20b'". The
        /// {Position} replacement does nothing when the clause was not added.
        /// </summary>
        public Uri BuildDeltaSystemIdQueryUrl(Uri dataEndpointUri, Guid companyId, int tableId, string position, int pageSize)
        {
            string url = dataEndpointUri.ToString() + "&$filter = tableID eq {TableId} and companyId eq '{CompanyId}' and pageSize eq {PageSize}";
            if (!string.IsNullOrEmpty(position))
                url += " and position eq '{Position}'";

            return new Uri(url
                    .Replace("{TableId}", tableId.ToString())
                    .Replace("{CompanyId}", companyId.ToString())
                    .Replace("{PageSize}", pageSize.ToString())
                    .Replace("{Position}", Uri.EscapeDataString(position ?? ""))
                    );
        }

        /// <summary>
        /// Same as the delta query, with a lookbackMinutes term added before the optional position
        /// clause.
        /// </summary>
        public Uri BuildVerifySystemIdQueryUrl(Uri dataEndpointUri, Guid companyId, int tableId, string position, int pageSize, int lookbackMinutes)
        {
            string url = dataEndpointUri.ToString() + "&$filter = tableID eq {TableId} and companyId eq '{CompanyId}' and pageSize eq {PageSize} and lookbackMinutes eq {LookbackMinutes}";
            if (!string.IsNullOrEmpty(position))
                url += " and position eq '{Position}'";

            return new Uri(url
                    .Replace("{TableId}", tableId.ToString())
                    .Replace("{CompanyId}", companyId.ToString())
                    .Replace("{PageSize}", pageSize.ToString())
                    .Replace("{LookbackMinutes}", lookbackMinutes.ToString())
                    .Replace("{Position}", Uri.EscapeDataString(position ?? ""))
                    );
        }

        /// <summary>
        /// Filters by row version alone, with no page size or position term. The template keeps a
        /// trailing space after the row version.
        /// </summary>
        public Uri BuildDeltaSystemIdSinceQueryUrl(Uri uri, Guid companyId, int tableId, long sinceRowVersion)
        {
            return new Uri((uri.ToString() + "&$filter = tableID eq {TableId} and companyId eq '{CompanyId}' and rowVersion eq {RowVersion} ")
                    .Replace("{TableId}", tableId.ToString())
                    .Replace("{CompanyId}", companyId.ToString())
                    .Replace("{RowVersion}", sinceRowVersion.ToString())
                    );
        }

        /// <summary>
        /// Takes table, page size, company and LastPosition from the DataStatus. A null or empty
        /// LastPosition leaves out the position clause.
        /// </summary>
        public Uri BuildDataQueryUrl(Uri uri, Shared.Model.DataStatus dataStatus)
        {
            string url = uri.ToString() + "&$filter = tableID eq {TableId} and pageSize eq {PageSize} and companyId eq '{CompanyId}'";
            if (!string.IsNullOrEmpty(dataStatus.LastPosition))
                url += " and position eq '{Position}'";

            return new Uri(url
                .Replace("{TableId}", dataStatus.TableId.ToString())
                .Replace("{PageSize}", dataStatus.PageSize.ToString())
                .Replace("{CompanyId}", dataStatus.CompanyId.ToString())
                .Replace("{Position}", Uri.EscapeDataString(dataStatus.LastPosition ?? ""))
                );
        }

        public Uri GetStandardCompaniesUrl(Shared.Model.TenantSetup tenantSetup)
        => new Uri((EnvironmentUrl(tenantSetup) + StandardCompaniesUrl)
                .Replace("{AadTenantId}", tenantSetup.AADTenantId)
                .Replace("{EnvironmentName}", tenantSetup.EnvironmentName)
                );

        /// <summary>
        /// For endpoint bc2SQLDataStatusEndpoints and the default version, the URL ends in
        /// /api/bc2sql/bc2sql/v1.0/bc2SQLDataStatusEndpoints?company=&lt;DefaultCompanyId&gt;.
        /// </summary>
        public Uri GetBCAPIGetUrl(Shared.Model.TenantSetup tenantSetup, string endpointName, string apiVersion = DefaultApiVersion)
        => new Uri((EnvironmentUrl(tenantSetup) + BCBaseUrl + "?company={DefaultCompanyId}")
                .Replace("{AadTenantId}", tenantSetup.AADTenantId)
                .Replace("{EnvironmentName}", tenantSetup.EnvironmentName)
                .Replace("{ApiVersion}", apiVersion)
                .Replace("{EndpointName}", endpointName)
                .Replace("{DefaultCompanyId}", tenantSetup.DefaultCompanyId)
                );

        /// <summary>
        /// Same as GetBCAPIGetUrl, but with an OData key segment after the endpoint name and always
        /// the default API version.
        /// </summary>
        public Uri GetBCAPIPatchUrl(Shared.Model.TenantSetup tenantSetup, string endpointName, string keyValue = "")
        {
            // The key "X" becomes ('X'), and an empty or null key becomes ('').
            var bcSingleKeyURL = string.IsNullOrEmpty(keyValue) ? "('')" : "('" + keyValue + "')";

            return new Uri((EnvironmentUrl(tenantSetup) + BCBaseUrl + bcSingleKeyURL + "?company={DefaultCompanyId}")
                .Replace("{AadTenantId}", tenantSetup.AADTenantId)
                .Replace("{EnvironmentName}", tenantSetup.EnvironmentName)
                .Replace("{ApiVersion}", DefaultApiVersion)
                .Replace("{EndpointName}", endpointName)
                .Replace("{DefaultCompanyId}", tenantSetup.DefaultCompanyId)
                );
        }
    }
}
