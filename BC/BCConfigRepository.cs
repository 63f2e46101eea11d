/*
 * Reads the BC2SQL configuration pages (table and field schema, log e-mails, companies and the
 * setup record) and the standard companies list from the Business Central web API, and patches
 * single fields of the setup record. Every public method follows the same path: get a token from
 * the auth service, build the URI through the URL builder, send an authorized request and map the
 * JSON into a Shared.Model result. Errors from login, from HTTP status or from exceptions are
 * copied onto the returned object instead of being thrown. Updates depend on the setup record's
 * etag, so each patch needs a setup read that is still current.
 */
using BC.Interface;
using BC.Response;
using Shared.Enum;
using Shared.Model;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Companies = Shared.Model.Companies;

namespace BC
{
    /// <summary>
    /// Reads and writes the BC2SQL configuration API pages. Every operation acquires
    /// (or reuses a cached) token, resolves the endpoint URI via the URL builder
    /// and converts BC responses into Shared.Model instances.
    /// </summary>
    public class BCConfigRepository : IBCConfigRepository
    {
        /// <summary>
        /// Entity names passed to the URL builder and used in error texts. The standard companies
        /// path is only handed to the response reader here, because that request's URI comes from
        /// GetStandardCompaniesUrl.
        /// </summary>
        private const string SchemaEndpoint = "bc2SQLSchemaEndpoints";
        private const string LogEmailEndpoint = "bc2SQLLogEmailEndpoints";
        private const string CompanyEndpoint = "bc2SQLCompanyEndpoints";
        private const string StandardCompaniesEndpoint = "api/v2.0/companies";
        private const string SetupEndpoint = "bc2SQLSetupEndpoints";

        private readonly IBCAuthService _auth;
        private readonly IBCUrlBuilder _urlBuilder;
        private readonly HttpClient _httpClient;

        public BCConfigRepository(IBCAuthService auth, IBCUrlBuilder urlBuilder, HttpClient httpClient)
        {
            _auth = auth;
            _urlBuilder = urlBuilder;
            _httpClient = httpClient;
        }

        public async Task<Schema> GetSchemaAsync(TenantSetup tenantSetup)
        {
            Schema schema = new();
            // GetAccessTokenAsync may return a cached token, so repeated reads share one token
            // request while it stays valid.
            LoginResult login = await _auth.GetAccessTokenAsync(tenantSetup);
            // A failed login stops here: its error is copied onto the result and no API request is
            // made; the other methods use the same gate.
            if (login.ErrorInBCResponse)
            {
                schema.CopyErrorFrom(login);
                return schema;
            }
            try
            {
                Uri requestUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, SchemaEndpoint, "v1.0");
                HttpResponseMessage response = await SendGetAsync(requestUri, login.AccessToken);
                string content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // The reader yields table entries that each hold their own fields. Both are
                    // flattened into two lists on the schema, and every field carries its table's
                    // id and name.
                    BCSchemaResponse schemaResponse = BCResponseReader.ReadJsonResponse<BCSchema, BCSchemaResponse>(content, SchemaEndpoint);
                    foreach (var table in schemaResponse.Tables)
                    {
                        // A missing VerificationSchedule falls back to 1 when
                        // ActiveTables.IsActive reports the table id as active and to 0 otherwise,
                        // and the number is cast to the enum; for example, a null schedule on an
                        // active table becomes value 1.
                        schema.Tables.Add(new TableSchema
                        {
                            TableId = table.TableID,
                            TableName = table.TableName,
                            FullRead = table.FullRead,
                            VerificationSchedule = (VerificationSchedule)(table.VerificationSchedule ?? (ActiveTables.IsActive(table.TableID) ? 1 : 0))
                        });
                        foreach (var f in table.Fields)
                        {
                            schema.Fields.Add(new FieldSchema
                            {
                                TableID = table.TableID,
                                TableName = table.TableName,
                                FieldID = f.FieldNo,
                                FieldName = f.FieldName,
                                FieldType = f.FieldType,
                                FieldLength = f.FieldLength,
                                PrimaryKey = f.PrimaryKey,
                                SystemId = f.SystemId
                            });
                        }
                    }
                }
                else
                {
                    // No message prefix is given here, unlike the log e-mail and company reads.
                    schema.SetHttpError(response, content, "");
                }
            }
            catch (Exception ex)
            {
                schema.SetError(ex);
            }
            return schema;
        }

        public async Task<LogEmails> GetLogEmailsAsync(TenantSetup tenantSetup)
        {
            LogEmails logEmails = new();
            LoginResult login = await _auth.GetAccessTokenAsync(tenantSetup);
            if (login.ErrorInBCResponse)
            {
                logEmails.CopyErrorFrom(login);
                return logEmails;
            }
            try
            {
                Uri requestUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, LogEmailEndpoint, "v1.0");
                HttpResponseMessage response = await SendGetAsync(requestUri, login.AccessToken);
                string content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // Each value entry becomes one LogEmail carrying only its address and notify
                    // interval.
                    BCLogEmails responseObjects = BCResponseReader.ReadRequired<BCLogEmails>(content, LogEmailEndpoint);
                    foreach (var r in responseObjects.value)
                    {
                        logEmails.LogEmailList.Add(new LogEmail
                        {
                            Email = r.Email,
                            NotifyInterval = r.NotifyInterval
                        });
                    }
                }
                else
                {
                    logEmails.SetHttpError(response, content, "Log Emails could not be fetched. ");
                }
            }
            catch (Exception ex)
            {
                logEmails.SetError(ex);
            }
            return logEmails;
        }

        public async Task<Companies> GetCompaniesAsync(TenantSetup tenantSetup)
        {
            Companies companies = new();
            LoginResult login = await _auth.GetAccessTokenAsync(tenantSetup);
            if (login.ErrorInBCResponse)
            {
                companies.CopyErrorFrom(login);
                return companies;
            }
            try
            {
                Uri requestUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, CompanyEndpoint, "v1.0");
                HttpResponseMessage response = await SendGetAsync(requestUri, login.AccessToken);
                string content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    BCCompanies responseObjects = BCResponseReader.ReadRequired<BCCompanies>(content, CompanyEndpoint);
                    foreach (var r in responseObjects.value)
                    {
                        // new Guid throws FormatException for an id that is not a GUID string. The
                        // catch then records the error, while entries added before that row stay
                        // in the list.
                        companies.CompanyList.Add(new Company
                        {
                            CompanyId = new Guid(r.companyId),
                            CompanyName = r.companyName,
                            CompanyCode = r.companyCode,
                            IncludeCompany = r.includeCompany
                        });
                    }
                }
                else
                {
                    companies.SetHttpError(response, content, "Companies could not be fetched from BC. ");
                }
            }
            catch (Exception ex)
            {
                companies.SetError(ex);
            }
            return companies;
        }

        /// <summary>
        /// Fetches the companies visible through the standard OData companies entity.
        /// </summary>
        public async Task<Companies> GetStandardCompaniesAsync(TenantSetup tenantSetup)
        {
            Companies companies = new();
            LoginResult login = await _auth.GetAccessTokenAsync(tenantSetup);
            if (login.ErrorInBCResponse)
            {
                companies.CopyErrorFrom(login);
                return companies;
            }
            try
            {
                Uri requestUri = _urlBuilder.GetStandardCompaniesUrl(tenantSetup);
                HttpResponseMessage response = await SendGetAsync(requestUri, login.AccessToken);
                string content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    BCStandardCompanies responseObjects = BCResponseReader.ReadRequired<BCStandardCompanies>(content, StandardCompaniesEndpoint);
                    foreach (var r in responseObjects.value)
                    {
                        // The standard entity supplies only id and name, so CompanyCode and
                        // IncludeCompany keep their default values.
                        companies.CompanyList.Add(new Company
                        {
                            CompanyId = new Guid(r.id),
                            CompanyName = r.name
                        });
                    }
                }
                else
                {
                    companies.SetHttpError(response, content, "Companies could not be fetched from BC (standard endpoint). ");
                }
            }
            catch (Exception ex)
            {
                companies.SetError(ex);
            }
            return companies;
        }

        public async Task<Setup> GetSetupAsync(TenantSetup tenantSetup)
        {
            Setup setup = new();
            LoginResult login = await _auth.GetAccessTokenAsync(tenantSetup);
            if (login.ErrorInBCResponse)
            {
                setup.CopyErrorFrom(login);
                return setup;
            }
            try
            {
                Uri requestUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, SetupEndpoint, "v1.0");
                HttpResponseMessage response = await SendGetAsync(requestUri, login.AccessToken);
                string content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    BC2SQLSetup responseValue = BCResponseReader.ReadRequired<BC2SQLSetup>(content, SetupEndpoint);
                    // An empty value array is reported as an error rather than returned as a blank
                    // setup.
                    if (responseValue.value.Length == 0)
                    {
                        setup.SetError("Business Central returned a response without a value entry for " + SetupEndpoint);
                        return setup;
                    }
                    // Only the first entry is read; any further entries are ignored.
                    BC.Response.Value r = responseValue.value[0];
                    // The etag is kept so that later patches can send it in If-Match.
                    setup.Odataetag = r.odataetag;
                    setup.Code = r.code;
                    setup.Status = r.status;
                    setup.TargetDatabaseModel = r.targetDatabaseModel;
                    setup.LogLevel = r.logLevel;
                    setup.ResetBC2SQLDatabase = r.resetBC2SQLDatabase;
                    setup.NewEnvironmentName = r.newEnvironmentName;
                    setup.SynchInterval = r.synchInterval;
                    setup.LicenseKey = r.licenseKey;
                    setup.LicenseExpires = r.licenseExpires;
                    setup.TenantId = r.tenantId;
                    setup.EnvironmentType = r.environmentType;
                    setup.SendErrorLogs = r.sendErrorLogs;
                    setup.AppVersion = r.appVersion;
                }
                else
                {
                    setup.SetHttpError(response, content, "");
                }
            }
            catch (Exception ex)
            {
                setup.SetError(ex);
            }
            return setup;
        }

        public async Task<BCStatus> ClearNewEnvironmentNameAsync(Setup bcSetup, TenantSetup tenantSetup)
        {
            // Uses the etag of the setup the caller passes, so that setup must come from a recent
            // read. The patch options camel-case the property name to newEnvironmentName.
            return await PatchSetupAsync(bcSetup, tenantSetup, new { NewEnvironmentName = string.Empty });
        }

        public async Task<BCStatus> ClearResetBC2SQLDatabaseAsync(TenantSetup tenantSetup)
        {
            // Reads the setup again so the patch carries the current etag; a failed read is
            // returned as a BCStatus and no patch is sent.
            Setup setup = await GetSetupAsync(tenantSetup);
            if (setup.ErrorInBCResponse)
            {
                BCStatus bcStatus = new();
                bcStatus.CopyErrorFrom(setup);
                return bcStatus;
            }
            return await PatchSetupAsync(setup, tenantSetup, new { resetBC2SQLDatabase = false });
        }

        public async Task<BCStatus> UpdateLastCheckAsync(TenantSetup tenantSetup)
        {
            Setup setup = await GetSetupAsync(tenantSetup);
            if (setup.ErrorInBCResponse)
            {
                BCStatus bcStatus = new();
                bcStatus.CopyErrorFrom(setup);
                return bcStatus;
            }
            // Sends the local clock time; System.Text.Json writes a local DateTime in ISO 8601
            // form with its UTC offset.
            return await PatchSetupAsync(setup, tenantSetup, new { lastCheck = DateTime.Now });
        }

        /// <summary>
        /// Only the properties of the anonymous body object are serialized, so each call sends just
        /// the fields it names. The etag check runs before any token request, so a setup without an
        /// etag never reaches the network.
        /// </summary>
        private async Task<BCStatus> PatchSetupAsync<TBody>(Setup bcSetup, TenantSetup tenantSetup, TBody body)
        {
            BCStatus bcStatus = new();
            if (string.IsNullOrWhiteSpace(bcSetup.Odataetag))
            {
                bcStatus.SetError("Cannot update " + SetupEndpoint + ": the setup record from Business Central carried no @odata.etag");
                return bcStatus;
            }
            // OData etags may be delivered JSON escaped (e.g. W/\"JzE3...==\"). The If-Match
            // header is sent verbatim, so it must be unescaped first. An already correct
            // value is left unchanged, because unescaping only affects backslash pairs.
            string odataEtag = bcSetup.Odataetag.Replace("\\\"", "\"").Trim();

            LoginResult login = await _auth.GetAccessTokenAsync(tenantSetup);
            if (login.ErrorInBCResponse)
            {
                bcStatus.CopyErrorFrom(login);
                return bcStatus;
            }
            try
            {
                Uri requestUri = _urlBuilder.GetBCAPIPatchUrl(tenantSetup, SetupEndpoint);
                using HttpRequestMessage request = new(HttpMethod.Patch, requestUri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
                // TryAddWithoutValidation sends the string without header parsing. The server
                // compares it with the record's current etag, and a stale value ends in a
                // non-success status that is recorded below.
                request.Headers.TryAddWithoutValidation("If-Match", odataEtag);
                // Camel-case naming plus WhenWritingNull turns new { NewEnvironmentName = "" }
                // into {"newEnvironmentName":""}, while any null property would be left out.
                request.Content = JsonContent.Create(body, options: _patchJsonOptions);
                HttpResponseMessage response = await _httpClient.SendAsync(request);
                string content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // Only failures are recorded; on success the status keeps its initial state
                    // and the response body is not used.
                    bcStatus.SetHttpError(response, content);
                }
            }
            catch (Exception ex)
            {
                bcStatus.SetError(ex);
            }
            return bcStatus;
        }

        /// <summary>
        /// The request message is disposed when the method returns. The response goes back to the
        /// caller, which reads its content.
        /// </summary>
        private async Task<HttpResponseMessage> SendGetAsync(Uri uri, string accessToken)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return await _httpClient.SendAsync(request);
        }

        /// <summary>
        /// Shared by all patches and built once, because the field is static.
        /// </summary>
        private static readonly JsonSerializerOptions _patchJsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
