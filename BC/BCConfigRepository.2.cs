/*
 * Reads the BC2SQL schema, log e-mail, company and setup tables from Business Central, and writes
 * single fields back to the setup record. Every public read first asks the auth service for a
 * token. If that fails, it stops with the login error copied onto its result. Otherwise it sends
 * one authorised request through the shared HttpClient and maps the reply into a Shared.Model
 * object. Setup updates go through PatchSetupAsync, which needs the record's @odata.etag, so the
 * reset-flag and last-check updates read the setup first and then send a conditional PATCH.
 * Exceptions are caught and stored on the result instead of propagating.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BC.Interface;
using BC.Response;
using Shared.Model;
using Companies = Shared.Model.Companies;

namespace BC;

/// <summary>
/// Reads and writes the BC2SQL configuration tables in Business Central through the
/// OData API. Each method returns its result together with the outcome, so a failed
/// call is reported rather than thrown.
/// </summary>
public class BCConfigRepository : IBCConfigRepository
{
    /// <summary>
    /// These are endpoint names that the URL builder combines with the tenant's API base.
    /// StandardCompaniesEndpoint is only passed to the response reader as a name, because the
    /// standard companies URL comes from GetStandardCompaniesUrl.
    /// </summary>
    private const string SchemaEndpoint = "bc2SQLSchemaEndpoints";
    private const string LogEmailEndpoint = "bc2SQLLogEmailEndpoints";
    private const string CompanyEndpoint = "bc2SQLCompanyEndpoints";
    private const string StandardCompaniesEndpoint = "api/v2.0/companies";
    private const string SetupEndpoint = "bc2SQLSetupEndpoints";

    /// <summary>
    /// These are the serializer options for PATCH bodies. Property names are written in camelCase
    /// and null members are dropped, so only the fields set in the body are sent. For example, new
    /// { resetBC2SQLDatabase = false } is written as {"resetBC2SQLDatabase":false}.
    /// </summary>
    private static readonly JsonSerializerOptions PatchJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IBCAuthService _auth;
    private readonly IBCUrlBuilder _urlBuilder;
    /// <summary>
    /// This is a shared client. The bearer token goes on each request message, never on the
    /// client's default headers, so one client can carry tokens for every tenant.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Creates the repository around the shared <see cref="HttpClient"/>.
    /// </summary>
    public BCConfigRepository(IBCAuthService auth, IBCUrlBuilder urlBuilder, HttpClient httpClient)
    {
        _auth = auth;
        _urlBuilder = urlBuilder;
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<Schema> GetSchemaAsync(TenantSetup tenantSetup)
    {
        Schema schema = new();
        // The token comes first. On a login failure no request is sent and the result carries only
        // the copied error. Every read method in this class keeps the same order.
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            schema.CopyErrorFrom(loginResult);
            return schema;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, SchemaEndpoint, "v1.0");
            HttpResponseMessage response = await SendGetAsync(bcUri, loginResult.AccessToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                schema.SetHttpError(response, responseContent);
                return schema;
            }

            // The reader unwraps the BCSchema reply into a BCSchemaResponse that holds the tables,
            // each with its own fields.
            BCSchemaResponse bcSchemaResponse = BCResponseReader.ReadJsonResponse<BCSchema, BCSchemaResponse>(responseContent, SchemaEndpoint);
            // This flattens the nested reply. Each table adds one TableSchema, and each of its
            // fields adds a FieldSchema that repeats the table's ID and name, so Fields is one
            // list across all tables. Two tables with 3 and 4 fields give 2 Tables entries and 7
            // Fields entries.
            foreach (SchemaResponseTable table in bcSchemaResponse.Tables)
            {
                schema.Tables.Add(new TableSchema
                {
                    TableId = table.TableID,
                    TableName = table.TableName,
                    FullRead = table.FullRead,
                });

                foreach (SchemaResponseField field in table.Fields)
                {
                    schema.Fields.Add(new FieldSchema
                    {
                        TableID = table.TableID,
                        TableName = table.TableName,
                        FieldID = field.FieldNo,
                        FieldName = field.FieldName,
                        FieldType = field.FieldType,
                        FieldLength = field.FieldLength,
                        PrimaryKey = field.PrimaryKey,
                        SystemId = field.SystemId
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from building the URL, sending, reading or mapping lands here and is
            // stored on the result, so callers inspect the result instead of catching.
            schema.SetError(ex);
        }
        return schema;
    }

    /// <inheritdoc />
    public async Task<LogEmails> GetLogEmailsAsync(TenantSetup tenantSetup)
    {
        LogEmails logEmails = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            logEmails.CopyErrorFrom(loginResult);
            return logEmails;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, LogEmailEndpoint, "v1.0");
            HttpResponseMessage response = await SendGetAsync(bcUri, loginResult.AccessToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The text passed here names what failed to load and travels with the HTTP error
                // details.
                logEmails.SetHttpError(response, responseContent, "Log Emails could not be fetched. ");
                return logEmails;
            }

            BCLogEmails emailResponse = BCResponseReader.ReadRequired<BCLogEmails>(responseContent, LogEmailEndpoint);
            // One LogEmail is added per entry in the reply's value array, keeping only the address
            // and the notify interval.
            foreach (BCLogEmail logEmail in emailResponse.value)
            {
                logEmails.LogEmailList.Add(new LogEmail
                {
                    Email = logEmail.Email,
                    NotifyInterval = logEmail.NotifyInterval
                });
            }
        }
        catch (Exception ex)
        {
            logEmails.SetError(ex);
        }
        return logEmails;
    }

    /// <inheritdoc />
    public async Task<Companies> GetCompaniesAsync(TenantSetup tenantSetup)
    {
        Companies companies = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            companies.CopyErrorFrom(loginResult);
            return companies;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, CompanyEndpoint, "v1.0");
            HttpResponseMessage response = await SendGetAsync(bcUri, loginResult.AccessToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                companies.SetHttpError(response, responseContent, "Companies could not be fetched from BC. ");
                return companies;
            }

            // Company IDs arrive as strings. new Guid throws on a value that is not in GUID
            // format; that ends in the catch below, leaving the list holding only the companies
            // mapped before it.
            BCCompanies companyResponse = BCResponseReader.ReadRequired<BCCompanies>(responseContent, CompanyEndpoint);
            foreach (Response.Companies comp in companyResponse.value)
            {
                companies.CompanyList.Add(new Company
                {
                    CompanyId = new Guid(comp.companyId),
                    CompanyName = comp.companyName,
                    CompanyCode = comp.companyCode,
                    IncludeCompany = comp.includeCompany
                });
            }
        }
        catch (Exception ex)
        {
            companies.SetError(ex);
        }
        return companies;
    }

    /// <inheritdoc />
    public async Task<Companies> GetStandardCompaniesAsync(TenantSetup tenantSetup)
    {
        Companies companies = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            companies.CopyErrorFrom(loginResult);
            return companies;
        }
        try
        {
            // The standard API companies list is addressed through its own URL builder method
            // rather than through the BC2SQL endpoint path and version.
            Uri standardCompaniesUri = _urlBuilder.GetStandardCompaniesUrl(tenantSetup);
            HttpResponseMessage response = await SendGetAsync(standardCompaniesUri, loginResult.AccessToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                companies.SetHttpError(response, responseContent, "Companies could not be fetched from BC (standard endpoint). ");
                return companies;
            }

            BCStandardCompanies companyResponse = BCResponseReader.ReadRequired<BCStandardCompanies>(responseContent, StandardCompaniesEndpoint);
            foreach (StandardCompany comp in companyResponse.value)
            {
                // The standard reply supplies only an ID and a name, so CompanyCode and
                // IncludeCompany stay at their defaults.
                companies.CompanyList.Add(new Company
                {
                    CompanyId = new Guid(comp.id),
                    CompanyName = comp.name
                });
            }
        }
        catch (Exception ex)
        {
            companies.SetError(ex);
        }
        return companies;
    }

    /// <inheritdoc />
    public async Task<Setup> GetSetupAsync(TenantSetup tenantSetup)
    {
        Setup setup = new();
        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            setup.CopyErrorFrom(loginResult);
            return setup;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIGetUrl(tenantSetup, SetupEndpoint, "v1.0");
            HttpResponseMessage response = await SendGetAsync(bcUri, loginResult.AccessToken);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                setup.SetHttpError(response, responseContent);
                return setup;
            }

            BC2SQLSetup setupResponse = BCResponseReader.ReadRequired<BC2SQLSetup>(responseContent, SetupEndpoint);
            // An empty value array is reported as an error rather than returning a blank setup
            // that callers would treat as real.
            if (setupResponse.value.Length == 0)
            {
                setup.SetError("Business Central returned a response without a value entry for bc2SQLSetupEndpoints");
                return setup;
            }

            // Only the first record is used. Its odataetag is kept because PatchSetupAsync sends
            // it as the If-Match value.
            Value setupRecord = setupResponse.value[0];
            setup.Odataetag = setupRecord.odataetag;
            setup.Code = setupRecord.code;
            setup.Status = setupRecord.status;
            setup.TargetDatabaseModel = setupRecord.targetDatabaseModel;
            setup.LogLevel = setupRecord.logLevel;
            setup.ResetBC2SQLDatabase = setupRecord.resetBC2SQLDatabase;
            setup.NewEnvironmentName = setupRecord.newEnvironmentName;
            setup.SynchInterval = setupRecord.synchInterval;
            setup.LicenseKey = setupRecord.licenseKey;
            setup.LicenseExpires = setupRecord.licenseExpires;
            setup.TenantId = setupRecord.tenantId;
            setup.EnvironmentType = setupRecord.environmentType;
            setup.SendErrorLogs = setupRecord.sendErrorLogs;
            setup.AppVersion = setupRecord.appVersion;
        }
        catch (Exception ex)
        {
            setup.SetError(ex);
        }
        return setup;
    }

    /// <inheritdoc />
    public async Task<BCStatus> ClearNewEnvironmentNameAsync(Setup BCSetup, TenantSetup tenantSetup)
    {
        // This uses the etag already held in the given setup object, without a fresh read. An
        // empty string is what clears the name.
        return await PatchSetupAsync(BCSetup, tenantSetup, new { newEnvironmentName = string.Empty });
    }

    /// <inheritdoc />
    public async Task<BCStatus> ClearResetBC2SQLDatabaseAsync(TenantSetup tenantSetup)
    {
        // The setup is read first to get a current @odata.etag for the PATCH. A failed read is
        // copied into a BCStatus, and no update is sent.
        Setup setupRead = await GetSetupAsync(tenantSetup);
        if (setupRead.ErrorInBCResponse)
        {
            BCStatus status = new();
            status.CopyErrorFrom(setupRead);
            return status;
        }
        return await PatchSetupAsync(setupRead, tenantSetup, new { resetBC2SQLDatabase = false });
    }

    /// <inheritdoc />
    public async Task<BCStatus> UpdateLastCheckAsync(TenantSetup tenantSetup)
    {
        Setup setupRead = await GetSetupAsync(tenantSetup);
        if (setupRead.ErrorInBCResponse)
        {
            BCStatus status = new();
            status.CopyErrorFrom(setupRead);
            return status;
        }
        // This follows the same read-then-patch order. lastCheck is taken from DateTime.Now, the
        // local clock, not UTC.
        return await PatchSetupAsync(setupRead, tenantSetup, new { lastCheck = DateTime.Now });
    }

    /// <summary>
    /// This sends a PATCH carrying only the given body to the setup endpoint. The body type is
    /// generic, so any anonymous object listing the fields to change can be passed and serialized
    /// with PatchJsonOptions.
    /// </summary>
    private async Task<BCStatus> PatchSetupAsync<TBody>(Setup BCSetup, TenantSetup tenantSetup, TBody body)
    {
        BCStatus bcStatus = new();

        // Without an etag there is nothing to send as If-Match, so the method returns before a
        // token is even requested.
        if (string.IsNullOrWhiteSpace(BCSetup.Odataetag))
        {
            bcStatus.SetError("Cannot update bc2SQLSetupEndpoints: the setup record from Business Central carried no @odata.etag");
            return bcStatus;
        }

        // Each backslash-quote pair becomes a plain quote, then surrounding spaces are trimmed.
        // For example, a stored tag written as W/\"abc\" is sent as W/"abc".
        string odataEtag = BCSetup.Odataetag.Replace("\\\"", "\"").Trim();

        LoginResult loginResult = await _auth.GetAccessTokenAsync(tenantSetup);
        if (loginResult.ErrorInBCResponse)
        {
            bcStatus.CopyErrorFrom(loginResult);
            return bcStatus;
        }
        try
        {
            Uri bcUri = _urlBuilder.GetBCAPIPatchUrl(tenantSetup, SetupEndpoint, "");

            using HttpRequestMessage request = new(HttpMethod.Patch, bcUri);
            request.Content = JsonContent.Create(body, options: PatchJsonOptions);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginResult.AccessToken);
            // If-Match makes the PATCH conditional on that etag under HTTP rules, so a record
            // changed since it was read is not overwritten. TryAddWithoutValidation passes the tag
            // through without the header parser checking its format.
            request.Headers.TryAddWithoutValidation("If-Match", odataEtag);
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            // A success status leaves bcStatus without an error. The response body matters only
            // for describing a failure.
            if (!response.IsSuccessStatusCode)
                bcStatus.SetHttpError(response, responseContent);
        }
        catch (Exception ex)
        {
            bcStatus.SetError(ex);
        }
        return bcStatus;
    }

    /// <summary>
    /// This shared GET helper builds a request with the bearer token and disposes it once the
    /// response arrives. The caller owns the returned response and reads its body.
    /// </summary>
    private async Task<HttpResponseMessage> SendGetAsync(Uri uri, string accessToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await _httpClient.SendAsync(request);
    }
}
