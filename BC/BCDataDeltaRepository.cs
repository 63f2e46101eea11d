/*
 * Fetches change data for one table of one company from Business Central. It can return SystemIds
 * changed since a row version, paged SystemId lists, maps of SystemId to row version, or the full
 * records for a chosen set of SystemIds. Each method gets a token first and, if that fails,
 * returns the login error on its result without a request; otherwise it sends one authorised call
 * and maps the reply. The paging methods return LastPage and LastPosition for the caller to feed
 * back as position, and the ID methods also return a SafeRowVersion. Exceptions are stored on the
 * result rather than thrown.
 */
using System.Linq;
using System.Net.Http.Headers;
using BC.Interface;
using BC.Request;
using BC.Response;
using Newtonsoft.Json;
using Shared.Model;

namespace BC;

/// <summary>
/// Reads change tracking data from the Business Central delta endpoints
/// (<c>deltaSystemIdSinceEndpoints</c> and <c>deltaSystemIdEndpoints</c>).
/// </summary>
public class BCDataDeltaRepository : IBCDataDeltaRepository
{
    /// <summary>
    /// The SystemId and verify endpoints are called with API version v5.0 through
    /// SystemIdApiVersion, while the since-query and data-delta endpoints use v1.0.
    /// </summary>
    private const string SystemIdSinceEndpoint = "deltaSystemIdSinceEndpoints";
    private const string SystemIdEndpoint = "deltaSystemIdEndpoints";
    private const string VerifySystemIdEndpoint = "verifySystemIdEndpoints";
    private const string SystemIdApiVersion = "v5.0";
    private const string DataDeltaEndpoint = "bc2SQLDataDeltaEndpoints";

    private readonly IBCAuthService _auth;
    private readonly IBCUrlBuilder _urlBuilder;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Creates the repository around the shared <see cref="HttpClient"/>.
    /// </summary>
    public BCDataDeltaRepository(IBCAuthService auth, IBCUrlBuilder urlBuilder, HttpClient httpClient)
    {
        _auth = auth;
        _urlBuilder = urlBuilder;
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<BCSystemIds> GetSystemIdsChangedSince(TenantSetup tenantSetup, Guid companyId, int tableId, long sinceRowVersion)
    {
        BCSystemIds changedSystemIds = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            changedSystemIds.CopyErrorFrom(loginResult);
            return changedSystemIds;
        }
        try
        {
            // The base endpoint URL is built first. The builder then extends it with the company,
            // table and starting row version.
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, SystemIdSinceEndpoint, "v1.0");
            Uri deltaUri = _urlBuilder.BuildDeltaSystemIdSinceQueryUrl(bcUri, companyId, tableId, sinceRowVersion);

            using HttpRequestMessage request = new(HttpMethod.Get, deltaUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                changedSystemIds.SetHttpError(response, responseContent);
                return changedSystemIds;
            }

            // The reply is unwrapped from BC2SQLChangedSystemIds into a list of ID entries. Only
            // each entry's Id is kept, plus the SafeRowVersion reported with them.
            BC2SQLChangeSystemIdJsonResponse systemIdJsonResponse = BCResponseReader.ReadJsonResponse<BC2SQLChangedSystemIds, BC2SQLChangeSystemIdJsonResponse>(responseContent, SystemIdSinceEndpoint);
            changedSystemIds.SystemIds.AddRange(systemIdJsonResponse.SystemIds.Select(x => x.Id));
            changedSystemIds.SafeRowVersion = systemIdJsonResponse.SafeRowVersion;
        }
        catch (Exception ex)
        {
            changedSystemIds.SetError(ex);
        }
        return changedSystemIds;
    }

    /// <inheritdoc />
    public async Task<TableData> GetTableDataBySystemIds(TenantSetup tenantSetup, Guid companyId, int tableId, List<Guid> systemIds, long maxRowVersion)
    {
        // TableId and CompanyId are set before any call, so even an error result says which table
        // and company it belonged to.
        TableData tableData = new()
        {
            TableId = tableId,
            CompanyId = companyId
        };
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            tableData.CopyErrorFrom(loginResult);
            return tableData;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, DataDeltaEndpoint, "v1.0");
            // The SystemIds are serialized to a JSON string, and then the whole request is
            // serialized again. The IDs therefore travel as an escaped string field inside the
            // body, not as a JSON array. Two IDs give a SystemIdsJson value like ["id1","id2"],
            // held as text.
            BC2SQLDataDeltaRequest deltaRequest = new()
            {
                TableID = tableId,
                CompanyId = companyId,
                SystemIdsJson = JsonConvert.SerializeObject(systemIds),
                MaxRowVersion = maxRowVersion
            };
            // This and SystemIdsJson use Newtonsoft.Json, unlike the System.Text.Json options used
            // for the setup PATCH in the config repository.
            string bodyJson = JsonConvert.SerializeObject(deltaRequest);

            using StringContent content = new(bodyJson, System.Text.Encoding.UTF8, "application/json");
            using HttpRequestMessage request = new(HttpMethod.Post, bcUri) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);

            // POST is used here because the ID list and maximum row version are carried in the
            // body rather than the URL.
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                tableData.SetHttpError(response, responseContent);
                return tableData;
            }

            // The reply is read in two steps. The outer object holds jsonResponse as a string,
            // which is parsed again into the record list before mapping.
            BC2SQLDataDelta deltaResponse = BCResponseReader.ReadRequired<BC2SQLDataDelta>(responseContent, DataDeltaEndpoint);
            BC2SQLDataJsonResponse jsonData = BCResponseReader.ReadJsonString<BC2SQLDataJsonResponse>(deltaResponse.jsonResponse, DataDeltaEndpoint);
            tableData.Records.AddRange(BCRecordMapper.ToRecords(jsonData.Records, DataDeltaEndpoint));
        }
        catch (Exception ex)
        {
            tableData.SetError(ex);
        }
        return tableData;
    }

    /// <inheritdoc />
    public async Task<BCSystemIds> GetSystemIds(TenantSetup tenantSetup, Guid companyId, int tableId, string position, int pageSize)
    {
        BCSystemIds changedSystemIds = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            changedSystemIds.CopyErrorFrom(loginResult);
            return changedSystemIds;
        }
        try
        {
            // Position and pageSize go to the builder unchanged. The LastPosition returned below
            // is what a caller passes as position for the next page.
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, SystemIdEndpoint, SystemIdApiVersion);
            Uri deltaUri = _urlBuilder.BuildDeltaSystemIdQueryUrl(bcUri, companyId, tableId, position, pageSize);

            using HttpRequestMessage request = new(HttpMethod.Get, deltaUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                changedSystemIds.SetHttpError(response, responseContent);
                return changedSystemIds;
            }

            BC2SQLChangeSystemIdJsonResponse systemIdJsonResponse = BCResponseReader.ReadJsonResponse<BC2SQLChangedSystemIds, BC2SQLChangeSystemIdJsonResponse>(responseContent, SystemIdEndpoint);
            changedSystemIds.SystemIds.AddRange(systemIdJsonResponse.SystemIds.Select(x => x.Id));
            changedSystemIds.SafeRowVersion = systemIdJsonResponse.SafeRowVersion;
            // LastPage tells the caller to stop paging, and LastPosition is the cursor for the
            // following call.
            changedSystemIds.LastPage = systemIdJsonResponse.LastPage;
            changedSystemIds.LastPosition = systemIdJsonResponse.LastPosition;
        }
        catch (Exception ex)
        {
            changedSystemIds.SetError(ex);
        }
        return changedSystemIds;
    }

    /// <inheritdoc />
    public async Task<BCSystemIdRowVersions> GetSystemIdRowVersions(TenantSetup tenantSetup, Guid companyId, int tableId, string position, int pageSize, int lookbackMinutes)
    {
        BCSystemIdRowVersions rowVersions = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            rowVersions.CopyErrorFrom(loginResult);
            return rowVersions;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, VerifySystemIdEndpoint, SystemIdApiVersion);
            // lookbackMinutes is passed to the builder alongside the company, table and paging
            // values.
            Uri verifyUri = _urlBuilder.BuildVerifySystemIdQueryUrl(bcUri, companyId, tableId, position, pageSize, lookbackMinutes);

            using HttpRequestMessage request = new(HttpMethod.Get, verifyUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                rowVersions.SetHttpError(response, responseContent);
                return rowVersions;
            }

            // This uses the same outer wrapper type as the SystemId calls, but unwraps into a
            // reply whose records each carry a row version for their ID.
            BC2SQLVerifySystemIdJsonResponse verifyJsonResponse = BCResponseReader.ReadJsonResponse<BC2SQLChangedSystemIds, BC2SQLVerifySystemIdJsonResponse>(responseContent, VerifySystemIdEndpoint);
            foreach (VerifySystemId record in verifyJsonResponse.Records)
            {
                // Indexer assignment means an ID repeated within one page keeps the last row
                // version seen, rather than throwing as Add would.
                rowVersions.RowVersions[record.Id] = record.RowVersion;
            }
            rowVersions.SafeRowVersion = verifyJsonResponse.SafeRowVersion;
            rowVersions.LastPage = verifyJsonResponse.LastPage;
            rowVersions.LastPosition = verifyJsonResponse.LastPosition;
        }
        catch (Exception ex)
        {
            rowVersions.SetError(ex);
        }
        return rowVersions;
    }
}
