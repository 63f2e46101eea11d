/*
 * Reads one page of records for the table and company named by a DataStatus. It gets a token,
 * builds the v5.0 data endpoint URL and lets the URL builder add the query from the DataStatus. It
 * then sends an authorised GET and maps the reply's records, recording any login, HTTP or other
 * failure on the returned TableData.
 */
using System.Net.Http.Headers;
using BC.Interface;
using BC.Response;
using Shared.Model;

namespace BC;

/// <summary>
/// Reads table data from the Business Central OData API.
/// </summary>
public class BCDataRepository : IBCDataRepository
{
    private const string EndpointName = "bc2SQLDataEndpoints";
    private const string ApiVersion = "v5.0";

    private readonly IBCAuthService _auth;
    private readonly IBCUrlBuilder _urlBuilder;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Creates the repository around the shared <see cref="HttpClient"/>.
    /// </summary>
    public BCDataRepository(IBCAuthService auth, IBCUrlBuilder urlBuilder, HttpClient httpClient)
    {
        _auth = auth;
        _urlBuilder = urlBuilder;
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<TableData> GetTableData(TenantSetup tenantSetup, DataStatus dataStatus)
    {
        // Table and company are copied up front, so an error result still identifies what was
        // being read.
        TableData tableData = new()
        {
            TableId = dataStatus.TableId,
            CompanyId = dataStatus.CompanyId
        };
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            tableData.CopyErrorFrom(loginResult);
            return tableData;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, EndpointName, ApiVersion);
            Uri dataRequestUri = _urlBuilder.BuildDataQueryUrl(bcUri, dataStatus);

            using HttpRequestMessage request = new(HttpMethod.Get, dataRequestUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);

            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                tableData.SetHttpError(response, responseContent);
                return tableData;
            }

            BC2SQLDataJsonResponse data = BCResponseReader.ReadJsonResponse<BC2SQLData, BC2SQLDataJsonResponse>(responseContent, EndpointName);
            // LastPosition and LastPage let a caller request the next page or stop. TotalRecords
            // is passed through as the endpoint reports it.
            tableData.LastPosition = data.LastPosition;
            tableData.TotalRecords = data.TotalRecords;
            tableData.LastPage = data.LastPage;
            tableData.Records.AddRange(BCRecordMapper.ToRecords(data.Records, EndpointName));
        }
        catch (Exception ex)
        {
            tableData.SetError(ex);
        }
        return tableData;
    }
}
