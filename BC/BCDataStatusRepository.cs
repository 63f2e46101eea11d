/*
 * Reads and writes per-table sync status through two bc2sql endpoints of Business Central. Each
 * method runs the same sequence. It gets a token from IBCAuthService and returns at once with the
 * login error copied if that fails. It then builds the URL with IBCUrlBuilder, sends the request
 * with a Bearer header over the shared HttpClient, and turns a non-success status into an HTTP
 * error on the result. Failures inside the try, such as network errors, parse errors or malformed
 * ids, are recorded on the returned object instead of thrown, so callers must check its error
 * state.
 */
using BC.Interface;
using BC.Response;
using Shared.Enum;
using Shared.Model;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace BC
{
    /// <summary>
    /// The primary constructor only captures the three dependencies into fields. The HttpClient is
    /// reused for every call, and each call builds and disposes its own request.
    /// </summary>
    public class BCDataStatusRepository(IBCAuthService auth, IBCUrlBuilder urlBuilder, HttpClient httpClient) : IBCDataStatusRepository
    {
        /// <summary>
        /// Serves both as the endpoint segment of the URL and as the label that BCResponseReader
        /// puts in its InvalidDataException messages.
        /// </summary>
        private const string DataStatusEndpoint = "bc2SQLDataStatusEndpoints";
        /// <summary>
        /// The GET in GetDataStatusesInput and the POST in UpdateDataStatus both use this endpoint,
        /// so the two calls go to the same URL.
        /// </summary>
        private const string StatusInputEndpoint = "bc2SQLStatusInputEndpoints";

        private readonly IBCAuthService _auth = auth;
        private readonly IBCUrlBuilder _urlBuilder = urlBuilder;
        private readonly HttpClient _httpClient = httpClient;


        /// <summary>
        /// Flattens the nested payload into one DataStatus per company and table pair. For example,
        /// two companies listing 3 and 1 tables yield 4 entries in StatusList, and SafeRowVersion
        /// is copied once from the payload root.
        /// </summary>
        public async Task<DataStatuses> GetDataStatuses(TenantSetup tenantSetup)
        {
            var dataStatuses = new DataStatuses();

            // The token call sits outside the try, so an exception thrown by GetAccessTokenAsync
            // itself reaches the caller instead of being stored on the result.
            var loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
            if (loginResult.ErrorInBCResponse)
            {
                dataStatuses.CopyErrorFrom(loginResult);
                return dataStatuses;
            }

            try
            {
                var url = _urlBuilder.GetBCAPIGetUrl(tenantSetup, DataStatusEndpoint);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);

                var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that the HTTP error text can include
                // what the server sent.
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    dataStatuses.SetHttpError(response, body);
                    return dataStatuses;
                }

                // Throws InvalidDataException for an empty body, an empty value array or an empty
                // jsonResponse string, and the catch below records it. Only the first value entry
                // is parsed.
                var root = BCResponseReader.ReadJsonResponse<BC2SQLDataStatus, BC2SQLDataStatusJsonResponse>(body, DataStatusEndpoint);

                dataStatuses.SafeRowVersion = root.SafeRowVersion;
                foreach (var company in root.Companies)
                {
                    foreach (var table in company.Tables)
                    {
                        // new Guid throws FormatException on a malformed company id. That ends the
                        // loop and leaves the entries added so far in StatusList alongside the
                        // error. The int-to-enum cast of FetchingPriority does not check that the
                        // number is a defined member.
                        dataStatuses.StatusList.Add(new DataStatus
                        {
                            CompanyId = new Guid(company.CompanyId),
                            TableId = table.TableID,
                            TotalRecords = table.TotalRecords,
                            FetchingPriority = (FetchingPriority)table.FetchingPriority,
                            PageSize = table.PageSize,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                dataStatuses.SetError(ex);
            }

            return dataStatuses;
        }

        /// <summary>
        /// Unlike GetDataStatuses, reads the OData value array directly with no nested JSON string,
        /// producing one BCStatusUpdate per entry.
        /// </summary>
        public async Task<BCStatusUpdates> GetDataStatusesInput(TenantSetup tenantSetup)
        {
            var statusUpdates = new BCStatusUpdates();

            var loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
            if (loginResult.ErrorInBCResponse)
            {
                statusUpdates.CopyErrorFrom(loginResult);
                return statusUpdates;
            }

            try
            {
                var url = _urlBuilder.GetBCAPIGetUrl(tenantSetup, StatusInputEndpoint);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);

                var response = await _httpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    statusUpdates.SetHttpError(response, body);
                    return statusUpdates;
                }

                // ReadRequired throws only when the body deserializes to null. A body with an
                // empty value array gives an empty StatusUpdates list and no error.
                var bc2SqlResponse = BCResponseReader.ReadRequired<BC2SQLStatusResponse>(body, StatusInputEndpoint);
                foreach (var companyTable in bc2SqlResponse.value)
                {
                    statusUpdates.StatusUpdates.Add(new BCStatusUpdate
                    {                        
                        CompanyId = new(companyTable.companyID),
                        TableId = companyTable.tableID,
                        NoOfRecords = companyTable.noOfRecords,
                        LastModified = companyTable.lastModified,
                        LastSynch = companyTable.lastSynch,
                    });
                }
            }
            catch (Exception ex)
            {
                statusUpdates.SetError(ex);
            }

            return statusUpdates;
        }

        /// <summary>
        /// Posts one status row. The returned BCStatus carries only error state, so a successful
        /// call returns it unchanged.
        /// </summary>
        public async Task<BCStatus> UpdateDataStatus(TenantSetup tenantSetup, BCStatusUpdate bcStatusUpdate)
        {
            var bcStatus = new BCStatus();

            var loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
            if (loginResult.ErrorInBCResponse)
            {
                bcStatus.CopyErrorFrom(loginResult);
                return bcStatus;
            }

            try
            {
                // The POST reuses the GET URL builder, so the row goes to the same collection URL,
                // including its company query parameter.
                var url = _urlBuilder.GetBCAPIGetUrl(tenantSetup, StatusInputEndpoint);

                // A LastModified at or below SqlDateTime.MinValue, including default(DateTime), is
                // sent as null. Otherwise the DateTime is paired with a zero offset, which throws
                // ArgumentException when its Kind is Local on a machine whose offset is not zero;
                // the catch records that.
                DateTimeOffset? wantedLastModified = bcStatusUpdate.LastModified <= System.Data.SqlTypes.SqlDateTime.MinValue.Value
                        ? null
                        : new DateTimeOffset(bcStatusUpdate.LastModified, TimeSpan.Zero);

                // The JSON names come from the JsonProperty attributes on BC2SQLStatusRequest. A
                // null LastModified is written as null under Newtonsoft's default settings.
                var bodyJson = Newtonsoft.Json.JsonConvert.SerializeObject(new Request.BC2SQLStatusRequest
                {
                    TableId = bcStatusUpdate.TableId,
                    CompanyId = bcStatusUpdate.CompanyId,
                    NoOfRecords = bcStatusUpdate.NoOfRecords,
                    LastModified = wantedLastModified,
                    LastSynch = new(bcStatusUpdate.LastSynch, TimeSpan.Zero),
                });

                using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);

                var response = await _httpClient.SendAsync(request);

                // The body is read so that a failure message can include it. On success it is
                // discarded.
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    bcStatus.SetHttpError(response, body);
                }

            }
            catch (Exception ex)
            {
                bcStatus.SetError(ex);
            }

            return bcStatus;
        }
    }
}
