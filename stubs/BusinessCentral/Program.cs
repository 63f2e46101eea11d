/*
 * Stand-in for Business Central, its sign-in endpoint and the remote error-log receiver, which
 * can't be had on these machines. It serves what the BC client classes call, computed from one
 * JSON data file (bc-data.json, or the file named by the setting DataFile) that it reads on every
 * request and writes back on PATCH and POST, so an edit of that file reaches the warehouse on the
 * next sync cycle. Run it on a loopback URL:  dotnet run --project stubs/BusinessCentral -- --urls http://127.0.0.1:5080
 *   sign-in:   POST /login/{tenant}/oauth2/v2.0/token              (BusinessCentral:LoginUrl = http://127.0.0.1:5080/login/)
 *   API:       /bc/v2.0/{tenant}/{environment}/api/...             (BusinessCentral:ApiUrl   = http://127.0.0.1:5080/bc/v2.0/)
 *   remote log: POST /remote-log, appended to remote-log.jsonl beside the data file
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BusinessCentral
{
    public static class StandIn
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        private static readonly SemaphoreSlim FileLock = new(1, 1);

        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            WebApplication app = builder.Build();
            string dataFile = Path.GetFullPath(app.Configuration["DataFile"] ?? Path.Combine(builder.Environment.ContentRootPath, "bc-data.json"));
            app.Map("/{**path}", (HttpContext context) => HandleAsync(context, dataFile));
            return app;
        }

        private static async Task HandleAsync(HttpContext context, string dataFile)
        {
            IResult result;
            await FileLock.WaitAsync();
            try
            {
                BcData data = JsonSerializer.Deserialize<BcData>(await File.ReadAllTextAsync(dataFile), JsonOptions)!;
                (result, bool changed) = await RouteAsync(context.Request, data, dataFile);
                if (changed)
                {
                    await File.WriteAllTextAsync(dataFile, JsonSerializer.Serialize(data, JsonOptions));
                }
            }
            finally
            {
                FileLock.Release();
            }
            await result.ExecuteAsync(context);
        }

        private static IResult Json(object body, int status = 200) => Results.Json(body, JsonOptions, statusCode: status);

        private static IResult ODataError(int status, string code, string message) => Json(new { error = new { code, message } }, status);

        private static async Task<(IResult, bool)> RouteAsync(HttpRequest request, BcData data, string dataFile)
        {
            string path = request.Path.Value ?? "";
            string body = await new StreamReader(request.Body).ReadToEndAsync();

            if (path == "/remote-log" && HttpMethods.IsPost(request.Method))
            {
                string entry = JsonNode.Parse(body)!.ToJsonString();
                await File.AppendAllTextAsync(Path.Combine(Path.GetDirectoryName(dataFile)!, "remote-log.jsonl"), entry + Environment.NewLine);
                return (Results.NoContent(), false);
            }

            if (Regex.IsMatch(path, "^/login/[^/]+/oauth2/v2.0/token$") && HttpMethods.IsPost(request.Method))
            {
                Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(body);
                // Only grant_type, client_id and client_secret are checked, so a missing or wrong
                // scope passes here, whereas the v2.0 token endpoint requires a scope for this
                // grant.
                if (form.GetValueOrDefault("grant_type") != "client_credentials" || form.GetValueOrDefault("client_id") != data.ClientId || form.GetValueOrDefault("client_secret") != data.ClientSecret)
                {
                    return (Json(new
                    {
                        error = "invalid_client",
                        error_description = $"AADSTS7000215: Invalid client secret provided for app '{form.GetValueOrDefault("client_id")}'.",
                        error_codes = new[] { 7000215 }
                    }, 401), false);
                }
                // The token is a hex hash of the credentials rather than a JWT. It stays valid
                // until the credentials change, whatever expires_in says, whereas real tokens
                // expire.
                return (Json(new { token_type = "Bearer", expires_in = 3599, ext_expires_in = 3599, access_token = TokenFor(data) }), false);
            }

            if (request.Headers.Authorization.ToString() != "Bearer " + TokenFor(data))
            {
                return (ODataError(401, "Authentication_InvalidCredentials", "The server has rejected the client credentials."), false);
            }

            Match api = Regex.Match(path, @"^(?<base>.*)/api/(?:v2\.0/(?<companies>companies)|bc2sql/bc2sql/[^/]+/(?<endpoint>\w+)(?:\('[^']*'\))?)$");
            if (!api.Success)
            {
                return (ODataError(404, "BadRequest_ResourceNotFound", $"No resource at {path}."), false);
            }
            string environment = api.Groups["base"].Value.Split('/').Last();
            if (!data.Environments.Contains(environment, StringComparer.OrdinalIgnoreCase))
            {
                return (ODataError(404, "NoEnvironment", $"Environment '{environment}' does not exist."), false);
            }
            if (api.Groups["companies"].Success)
            {
                // Only id, name and displayName are sent; the real companies entity also carries
                // further properties such as systemVersion.
                return (Json(new { value = data.Companies.Select(c => new { id = c.Id, name = c.Name, displayName = c.DisplayName }) }), false);
            }

            Dictionary<string, string> filter = Filter(request);
            return api.Groups["endpoint"].Value switch
            {
                "bc2SQLSetupEndpoints" when HttpMethods.IsPatch(request.Method) => PatchSetup(request, body, data),
                "bc2SQLSetupEndpoints" => (Json(new { value = new[] { SetupWithEtag(data) } }), false),
                "bc2SQLCompanyEndpoints" => (Json(new { value = data.Companies.Select(c => new { companyId = c.Id, companyCode = c.Code, companyName = c.Name, includeCompany = c.Include }) }), false),
                "bc2SQLLogEmailEndpoints" => (Json(new { value = data.LogEmails }), false),
                "bc2SQLSchemaEndpoints" => (Envelope(new { Tables = data.Tables.Select(t => new { TableID = t.TableId, t.TableName, t.FullRead, t.VerificationSchedule, t.Fields }) }), false),
                "bc2SQLDataStatusEndpoints" => (Envelope(DataStatus(data)), false),
                "bc2SQLStatusInputEndpoints" when HttpMethods.IsPost(request.Method) => PostStatusInput(body, data),
                "bc2SQLStatusInputEndpoints" => (Json(new { value = data.StatusInputs }), false),
                "bc2SQLDataEndpoints" => (DataPage(filter, data), false),
                "deltaSystemIdSinceEndpoints" => (Envelope(new
                {
                    SafeRowVersion = SafeRowVersion(data),
                    LastPage = true,
                    SystemIds = Rows(data, filter).Where(r => r.RowVersion > long.Parse(filter["rowVersion"])).Select(r => new { Id = r.SystemId }),
                    LastPosition = ""
                }), false),
                "deltaSystemIdEndpoints" => (IdPage(Rows(data, filter), filter, data, r => new { Id = r.SystemId }, "SystemIds"), false),
                "verifySystemIdEndpoints" => (IdPage(Rows(data, filter).Where(r => r.ModifiedAt >= DateTime.UtcNow.AddMinutes(-int.Parse(filter["lookbackMinutes"]))),
                    filter, data, r => new { Id = r.SystemId, r.RowVersion }, "Records"), false),
                "bc2SQLDataDeltaEndpoints" when HttpMethods.IsPost(request.Method) => (DataDelta(body, data), false),
                _ => (ODataError(404, "BadRequest_NotFound", $"The endpoint '{api.Groups["endpoint"].Value}' is not served."), false)
            };
        }

        // The bearer token is computed from the credentials, so a changed secret invalidates it.
        private static string TokenFor(BcData data)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data.ClientId + ":" + data.ClientSecret)));

        // BCUrlBuilder writes "&$filter = tableID eq 36 and companyId eq '…' and …", spaces around "=" included.
        private static Dictionary<string, string> Filter(HttpRequest request)
        {
            Dictionary<string, string> filter = new(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> pair in request.Query.Where(q => q.Key.Trim() == "$filter"))
            {
                // Only "eq" comparisons are read, each into the dictionary by name. "and", "or"
                // and other OData operators are not interpreted, and a repeated name keeps its
                // last value.
                foreach (Match m in Regex.Matches(pair.Value.ToString(), @"(\w+) eq (?:'([^']*)'|(\S+))"))
                {
                    filter[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                }
            }
            return filter;
        }

        // Collections whose payload travels as a JSON string in value[0].JsonResponse; the entry also
        // carries the reply's time in Unix milliseconds (read by the system-id replies as unixMs).
        private static IResult Envelope(object payload)
            => Json(new { value = new[] { new { unixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), JsonResponse = JsonSerializer.Serialize(payload) } } });

        private static long SafeRowVersion(BcData data) => data.Records.Count == 0 ? 0 : data.Records.Max(r => r.RowVersion);

        private static IEnumerable<BcRecord> Rows(BcData data, Dictionary<string, string> filter)
            => data.Records.Where(r => r.TableId == int.Parse(filter["tableID"]) && r.CompanyId == Guid.Parse(filter["companyId"]));

        /// <summary>
        /// One page ordered by SystemId, after the position (the last SystemId of the previous page).
        /// </summary>
        private static (List<BcRecord> Page, bool LastPage, string LastPosition) Page(IEnumerable<BcRecord> rows, Dictionary<string, string> filter)
        {
            string position = filter.GetValueOrDefault("position", "").ToLowerInvariant();
            int pageSize = int.Parse(filter["pageSize"]);
            List<BcRecord> after = rows.OrderBy(r => r.SystemId.ToString(), StringComparer.Ordinal)
                .Where(r => string.CompareOrdinal(r.SystemId.ToString(), position) > 0).ToList();
            List<BcRecord> page = after.Take(pageSize > 0 ? pageSize : int.MaxValue).ToList();
            return (page, page.Count == after.Count, page.Count > 0 ? page[^1].SystemId.ToString() : "");
        }

        private static IResult IdPage<T>(IEnumerable<BcRecord> rows, Dictionary<string, string> filter, BcData data, Func<BcRecord, T> select, string listName)
        {
            (List<BcRecord> page, bool lastPage, string lastPosition) = Page(rows, filter);
            return Envelope(new Dictionary<string, object>
            {
                ["SafeRowVersion"] = SafeRowVersion(data),
                ["LastPage"] = lastPage,
                [listName] = page.Select(select),
                ["LastPosition"] = lastPosition
            });
        }

        // A record as the data endpoints send it: field 0 carries the row version, then the schema's fields.
        private static object RecordOf(BcRecord record, BcData data)
        {
            BcTable table = data.Tables.Single(t => t.TableId == record.TableId);
            return new { record = new[] { new { No = 0, Val = (object?)record.RowVersion } }.Concat(table.Fields.Select(f => new { No = f.FieldNo, Val = record.ValueOf(f) })) };
        }

        private static IResult DataPage(Dictionary<string, string> filter, BcData data)
        {
            if (!string.IsNullOrEmpty(data.FailDataPageAt) && filter.GetValueOrDefault("position", "") == data.FailDataPageAt)
            {
                return ODataError(500, "Internal_ServerError", "The data page could not be read.");
            }
            List<BcRecord> rows = Rows(data, filter).ToList();
            (List<BcRecord> page, bool lastPage, string lastPosition) = Page(rows, filter);
            return Envelope(new { LastPosition = lastPosition, Records = page.Select(r => RecordOf(r, data)), LastPage = lastPage, TotalRecords = rows.Count });
        }

        private static IResult DataDelta(string body, BcData data)
        {
            JsonObject deltaRequest = JsonNode.Parse(body)!.AsObject();
            List<Guid> systemIds = JsonSerializer.Deserialize<List<Guid>>(deltaRequest["SystemIdsJson"]!.GetValue<string>())!;
            int tableId = deltaRequest["TableID"]!.GetValue<int>();
            Guid companyId = deltaRequest["CompanyId"]!.GetValue<Guid>();
            long maxRowVersion = deltaRequest["MaxRowVersion"]!.GetValue<long>();
            IEnumerable<BcRecord> rows = data.Records.Where(r => r.TableId == tableId && r.CompanyId == companyId && systemIds.Contains(r.SystemId) && r.RowVersion <= maxRowVersion);
            return Json(new { tableID = tableId, companyId, jsonResponse = JsonSerializer.Serialize(new { Records = rows.Select(r => RecordOf(r, data)) }) });
        }

        private static object DataStatus(BcData data) => new
        {
            SafeRowVersion = SafeRowVersion(data),
            // Only the companies BC replicates: an excluded company has no data status.
            Companies = data.Companies.Where(c => c.Include).Select(c => new
            {
                CompanyId = c.Id,
                Tables = data.Tables.Select(t => new
                {
                    TableID = t.TableId,
                    TotalRecords = data.Records.Count(r => r.TableId == t.TableId && r.CompanyId == c.Id),
                    FetchingPriority = 0,
                    t.PageSize
                })
            })
        };

        private static string EtagOf(BcData data)
            => "W/\"" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(data.Setup.ToJsonString())))[..24] + "\"";

        private static JsonObject SetupWithEtag(BcData data)
        {
            JsonObject setup = data.Setup.DeepClone().AsObject();
            setup["@odata.etag"] = EtagOf(data);
            return setup;
        }

        private static (IResult, bool) PatchSetup(HttpRequest request, string body, BcData data)
        {
            if (request.Headers.IfMatch.ToString() != EtagOf(data))
            {
                return (ODataError(412, "Request_EntityChanged", "Another user has already changed the record."), false);
            }
            foreach (KeyValuePair<string, JsonNode?> property in JsonNode.Parse(body)!.AsObject())
            {
                data.Setup[property.Key] = property.Value?.DeepClone();
            }
            return (Json(SetupWithEtag(data)), true);
        }

        private static (IResult, bool) PostStatusInput(string body, BcData data)
        {
            BcStatusInput input = JsonSerializer.Deserialize<BcStatusInput>(body, JsonOptions)!;
            data.StatusInputs.RemoveAll(s => s.CompanyID == input.CompanyID && s.TableID == input.TableID);
            data.StatusInputs.Add(input);
            return (Json(input, 201), true);
        }
    }
}
