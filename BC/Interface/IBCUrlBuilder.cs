using Shared.Model;

namespace BC.Interface
{
    /// <summary>
    /// Deals with the building of the url for interaction with the BC api
    /// </summary>
    public interface IBCUrlBuilder
    {

        /// <summary>
        /// Gets the url endpoint for companies table in BC
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <returns></returns>
        Uri GetStandardCompaniesUrl(TenantSetup tenantSetup);

        /// <summary>
        /// Gets the url endpoint for all the table data.
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="endpointName"></param>
        /// <param name="apiVersion"></param>
        /// <returns></returns>
        Uri GetBCAPIGetUrl(TenantSetup tenantSetup,
            string endpointName, 
            string apiVersion="v1.0");

        /// <summary>
        /// Gets the Url for the patch operation for a specific key value
        /// </summary>
        /// <param name="tenantSetup"></param>
        /// <param name="endpointName"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        Uri GetBCAPIPatchUrl(TenantSetup tenantSetup,
            string endpointName, string keyValue="");

        /// <summary>
        /// Builds the Url to get data from BC
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="dataStatus"></param>
        /// <returns></returns>
        Uri BuildDataQueryUrl(Uri uri, DataStatus dataStatus);

        /// <summary>
        ///  Builds URL to find changed SystemIds since a row version
        /// </summary>
        /// <param name="dataEndpointUri"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="sinceRowVersion"></param>
        /// <returns></returns>
        Uri BuildDeltaSystemIdSinceQueryUrl(Uri dataEndpointUri, Guid companyId, int tableId, long sinceRowVersion);

        /// <summary>
        /// Builds URL to find all SystemIds
        /// </summary>
        /// <param name="dataEndpointUri"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="position"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        Uri BuildDeltaSystemIdQueryUrl(Uri dataEndpointUri, Guid companyId, int tableId, string? position, int pageSize);

        /// <summary>
        /// Builds URL to find SystemIds and verify their row version
        /// </summary>
        /// <param name="dataEndpointUri"></param>
        /// <param name="companyId"></param>
        /// <param name="tableId"></param>
        /// <param name="position"></param>
        /// <param name="pageSize"></param>
        /// <param name="lookbackMinutes"></param>
        /// <returns></returns>
        Uri BuildVerifySystemIdQueryUrl(Uri dataEndpointUri, Guid companyId, int tableId, string? position, int pageSize, int lookbackMinutes);
    }
}
