/*
 * Coordinates the worker's checks between BC, reached through the BC repositories, and the SQL
 * database. It reads tenant and BC setup and decides whether BC is ready and compatible or is
 * asking for an environment rename or a database reset. It also compares BC's log emails,
 * companies, tables and fields with their SQL copies to report what changed. GetBCSetup sets the
 * flag and tenant id that let CreateErrorLogEntry forward errors to the remote log service, so
 * until it succeeds, errors are logged only locally. IsBC2SQLTableChanged fills the BC table and
 * field caches, and GetBCFields, GetBCTablesWithFields and IsBC2SQLFieldChanged reuse them,
 * fetching the schema again only when a cache is null or empty. Results of one instance therefore
 * depend on the order of calls.
 */
using Shared.Model;
using Shared.SQL.Interface;
using WorkerService.Interface;

namespace WorkerService
{
    public class HeartBeatService : IHeartBeatService
    {
        private readonly ISQLConfigRepository _sqlConfigRepository;
        private readonly ISQLDataRepository _sqlDataRepository;
        private readonly ISQLLogRepository _logRepository;
        private readonly BC.Interface.IBCConfigRepository _bcConfigRepository;
        private readonly BC.Interface.IBCDataStatusRepository _bcDataStatusRepository;
        private readonly IRemoteLogService _remoteLogService;
        /// <summary>
        /// _sendErrorLogs and _tenantId start as false and empty, and only a successful GetBCSetup
        /// changes them.
        /// </summary>
        private bool _sendErrorLogs;
        private string _tenantId = string.Empty;

        /// <summary>
        /// Comparison snapshots and caches shared between calls. The BC table and field lists are
        /// reused by the field and table-with-field methods.
        /// </summary>
        private List<TableSchema> _bcTables;
        private List<TableSchema> _sqlTables;
        private List<FieldSchema> _bcFields;
        private List<FieldSchema> _sqlFields;
        private List<Company> _bcCompanies;
        private List<Company> _sqlCompanies;
        private List<LogEmail> _bcLogEmails;
        private List<LogEmail> _sqlLogEmails;

        public HeartBeatService(ISQLConfigRepository sqlConfigRepository, ISQLDataRepository sqlDataRepository, BC.Interface.IBCConfigRepository bcConfigRepository, BC.Interface.IBCDataStatusRepository bcDataStatusRepository, ISQLLogRepository logRepository, IRemoteLogService remoteLogService)
        {
            _sqlConfigRepository = sqlConfigRepository;
            _sqlDataRepository = sqlDataRepository;
            _bcConfigRepository = bcConfigRepository;
            _bcDataStatusRepository = bcDataStatusRepository;
            _logRepository = logRepository;
            _remoteLogService = remoteLogService;
        }

        public async Task EnsureBC2SQLTables()
        {
            await _sqlConfigRepository.EnsureBC2SQLTables();
        }

        public async Task<TenantSetup> GetTenantSetup()
        {
            return await _sqlConfigRepository.GetTenantSetup();
        }

        public async Task<bool> SetDefaultCompanyId(TenantSetup tenantSetup)
        {
            // Takes the first company BC returns and writes its id into the caller's tenantSetup.
            // On a BC error or an empty list, it logs, returns false and leaves DefaultCompanyId
            // unchanged.
            Companies response = await _bcConfigRepository.GetStandardCompaniesAsync(tenantSetup);
            if (response.ErrorInBCResponse)
            {
                await CreateErrorLogEntry("Could not resolve a BC company for API context: " + response.ErrorMessageBC, "", response.ErrorDetailBC);
                return false;
            }

            Company first = response.CompanyList.FirstOrDefault();
            if (first == null)
            {
                await CreateErrorLogEntry("No companies were returned from Business Central.", "", "");
                return false;
            }

            tenantSetup.DefaultCompanyId = first.CompanyId.ToString();
            return true;
        }

        public async Task LogInformation(int logLevel, string informationMessage)
        {
            // A logLevel of 0 suppresses information entries. Any other value writes one.
            if (logLevel == 0) return;
            await _logRepository.CreateLogEntry("Info", informationMessage, "", "");
        }

        public async Task LogError(string errorMessage, string detail = "")
        {
            // A null detail is stored as an empty string.
            await CreateErrorLogEntry(errorMessage, "", detail ?? string.Empty);
        }

        public async Task LogException(Exception ex)
        {
            string innerMessage = string.Empty;
            string stackTrace = string.Empty;

            if (ex.InnerException != null) innerMessage = ex.InnerException.Message;
            if (ex.StackTrace != null) stackTrace = ex.StackTrace;

            await CreateErrorLogEntry(ex.Message, innerMessage, stackTrace);
        }

        public async Task LogSyncResult(SyncResult syncResult)
        {
            // Each sync message becomes its own Error entry, which is also forwarded remotely when
            // enabled. An empty list writes nothing.
            foreach (SyncMessage message in syncResult.MessageList)
            {
                await CreateErrorLogEntry(message.Message, "", message.Detail);
            }
        }

        private async Task CreateErrorLogEntry(string message, string innerMessage, string stackTrace)
        {
            await _logRepository.CreateLogEntry("Error", message, innerMessage, stackTrace);

            // The remote copy is sent after the local entry is written.
            if (_sendErrorLogs)
            {
                await _remoteLogService.SendLog(_tenantId, "Error", message, innerMessage, stackTrace);
            }
        }

        public async Task<Setup> GetBCSetup(TenantSetup tenantSetup)
        {
            Setup bcSetup = await _bcConfigRepository.GetSetupAsync(tenantSetup);

            // On a BC error the remote-logging settings keep their previous values. The setup is
            // returned regardless, so callers must check ErrorInBCResponse.
            if (!bcSetup.ErrorInBCResponse)
            {
                _sendErrorLogs = bcSetup.SendErrorLogs;
                _tenantId = bcSetup.TenantId ?? string.Empty;
            }

            return bcSetup;
        }

        /// <summary>
        /// The Setup row carries the extension's version. The service is compatible when the
        /// service major version is the same or lower than the app major version.
        /// </summary>
        public bool IsAppCompatible(Setup bcSetup, string serviceVersion)
        {
            // Only major versions are compared. For example, service "3.1.0" against app "4.0.0"
            // gives true, and "5.0" against "4.9" gives false. A null or unparsable string,
            // including a bare "3" that System.Version rejects, gives false.
            if (!Version.TryParse(serviceVersion, out Version? service)) return false;
            if (!Version.TryParse(bcSetup.AppVersion, out Version? app)) return false;

            return service.Major <= app.Major;
        }

        public async Task<bool> IsBC2SQLStatusReady(Setup bcSetup)
        {
            // The BC error message is logged with a setup hint in the inner-message column.
            if (bcSetup.ErrorInBCResponse)
            {
                await CreateErrorLogEntry(bcSetup.ErrorMessageBC, "Is BC2SQL Setup created in BC?", "");
                return false;
            }

            // Only a Status of exactly 1 counts as ready.
            if (bcSetup == null || bcSetup.Status != 1) return false;

            return true;
        }

        public bool ShouldResetBC2SqlDatabase(Setup bcSetup)
        {
            return bcSetup.ResetBC2SQLDatabase;
        }

        public async Task<bool> CanConnectToEnvironment(Setup bcSetup, TenantSetup tenantSetup)
        {
            // Temporarily points tenantSetup at the new environment name to probe whether BC
            // answers there. The name is then put back, so the caller's tenantSetup is unchanged
            // after the probe.
            string oldEnvironmentName = tenantSetup.EnvironmentName;
            tenantSetup.EnvironmentName = bcSetup.NewEnvironmentName;

            Setup newSetup = await _bcConfigRepository.GetSetupAsync(tenantSetup);

            tenantSetup.EnvironmentName = oldEnvironmentName;

            if (newSetup.ErrorInBCResponse)
            {
                await LogError(newSetup.ErrorMessageBC);
                return false;
            }

            return true;
        }

        public async Task<bool> ChangeEnvironmentName(Setup bcSetup, TenantSetup tenantSetup)
        {
            // SQL is updated before the BC flag is cleared. If clearing fails, SQL already holds
            // the new name and the method still returns false.
            if (!await _sqlConfigRepository.UpdateEnvironmentName(bcSetup.NewEnvironmentName))
            {
                await LogError("Could not update Environment Name in SQL database.");
                return false;
            }

            BCStatus response = await _bcConfigRepository.ClearNewEnvironmentNameAsync(bcSetup, tenantSetup);
            if (response.ErrorInBCResponse)
            {
                await LogError(response.ErrorMessageBC);
                return false;
            }

            return true;
        }

        public async Task<bool> ResetBC2SQLDatabase(TenantSetup tenantSetup)
        {
            // The BC reset flag is cleared first. If that fails, the SQL database is not reset.
            BCStatus response = await _bcConfigRepository.ClearResetBC2SQLDatabaseAsync(tenantSetup);
            if (response.ErrorInBCResponse)
            {
                await LogError(response.ErrorMessageBC);
                return false;
            }

            await _sqlConfigRepository.ResetBC2SQLDatabase();

            return true;
        }

        public async Task<bool> UpdateLastCheck(TenantSetup tenantSetup)
        {
            BCStatus response = await _bcConfigRepository.UpdateLastCheckAsync(tenantSetup);
            if (response.ErrorInBCResponse)
            {
                await LogError(response.ErrorMessageBC);
                return false;
            }

            return true;
        }

        public async Task<bool> IsBC2SQLLogEmailChanged(TenantSetup tenantSetup)
        {
            LogEmails logEmails = await _bcConfigRepository.GetLogEmailsAsync(tenantSetup);
            if (logEmails.ErrorInBCResponse)
            {
                await LogError(logEmails.ErrorMessageBC);
                // A BC read error is reported as a change, so callers treat unknown state as
                // changed.
                return true;
            }

            _bcLogEmails = logEmails.LogEmailList;
            _sqlLogEmails = await _sqlConfigRepository.GetBC2SQLLogEmails();

            // Both lists are sorted by Email and compared element by element with
            // LogEmailEquality. Any difference in count or in a compared value means changed.
            if (_bcLogEmails.OrderBy(x => x.Email).SequenceEqual(_sqlLogEmails.OrderBy(x => x.Email), new EqualityComparer.LogEmailEquality())) return false;

            return true;
        }

        public async Task<bool> IsBC2SQLCompanyChanged(TenantSetup tenantSetup)
        {
            Companies bcCompaniesResult = await _bcConfigRepository.GetCompaniesAsync(tenantSetup);
            if (bcCompaniesResult.ErrorInBCResponse)
            {
                await CreateErrorLogEntry(bcCompaniesResult.ErrorMessageBC, "", "");
                // As with log emails, a BC error counts as a change.
                return true;
            }

            _bcCompanies = bcCompaniesResult.CompanyList;
            _sqlCompanies = await _sqlConfigRepository.GetBC2SQLCompanies();

            // Companies are matched in CompanyId order. An extra or missing company in either list
            // makes SequenceEqual false.
            if (_bcCompanies.OrderBy(x => x.CompanyId).SequenceEqual(_sqlCompanies.OrderBy(x => x.CompanyId), new EqualityComparer.CompanyEquality())) return false;

            return true;
        }

        public async Task<TableStatus> IsBC2SQLTableChanged(TenantSetup tenantSetup)
        {
            // When BC fails, TableChanged keeps its default and ErrorInBCResponse is set, so
            // callers must check the error flag first.
            TableStatus tableStatus = new TableStatus();

            Schema bcSchemaResult = await _bcConfigRepository.GetSchemaAsync(tenantSetup);
            if (bcSchemaResult.ErrorInBCResponse)
            {
                tableStatus.ErrorInBCResponse = true;
                tableStatus.ErrorMessageBC = bcSchemaResult.ErrorMessageBC;
                await CreateErrorLogEntry(bcSchemaResult.ErrorMessageBC, "", "");
                return tableStatus;
            }

            _bcTables = bcSchemaResult.Tables;
            _sqlTables = await _sqlConfigRepository.GetBC2SQLTables();
            // BC fields from the same schema response are cached here, so a following
            // IsBC2SQLFieldChanged needs no second schema fetch.
            _bcFields = bcSchemaResult.Fields;

            if (_bcTables.OrderBy(x => x.TableId).SequenceEqual(_sqlTables.OrderBy(x => x.TableId), new EqualityComparer.TableEquality()))
            {
                tableStatus.TableChanged = false;
                return tableStatus;
            }
            tableStatus.TableChanged = true;

            return tableStatus;
        }

        public async Task<List<FieldSchema>> GetBCFields(TenantSetup tenantSetup)
        {
            // Reuses the cache from IsBC2SQLTableChanged. An empty cache triggers a fresh schema
            // fetch.
            if (_bcFields == null || _bcFields.Count == 0)
            {
                _bcFields = (await _bcConfigRepository.GetSchemaAsync(tenantSetup)).Fields;
            }

            return _bcFields;
        }

        private async Task<List<TableSchema>> GetBCTables(TenantSetup tenantSetup)
        {
            if (_bcTables == null || _bcTables.Count == 0)
            {
                _bcTables = (await _bcConfigRepository.GetSchemaAsync(tenantSetup)).Tables;
            }

            return _bcTables;
        }

        public async Task<List<Company>> GetBCCompanies(TenantSetup tenantSetup)
        {
            Companies response = await _bcConfigRepository.GetCompaniesAsync(tenantSetup);
            _bcCompanies = response.CompanyList;

            return _bcCompanies;
        }

        public async Task<List<LogEmail>> GetBCLogEmails(TenantSetup tenantSetup)
        {
            LogEmails response = await _bcConfigRepository.GetLogEmailsAsync(tenantSetup);

            return response.LogEmailList;
        }

        public async Task<List<LogEmail>> GetSQLLogEmails()
        {
            return await _sqlConfigRepository.GetBC2SQLLogEmails();
        }

        public async Task<List<FieldSchema>> GetSQLFields()
        {
            return await _sqlConfigRepository.GetBC2SQLFields();
        }

        public async Task<List<TableSchema>> GetSQLTables()
        {
            return await _sqlConfigRepository.GetBC2SQLTables();
        }

        public async Task<List<Company>> GetSQLCompanies()
        {
            return await _sqlConfigRepository.GetBC2SQLCompanies();
        }

        public async Task<DataStatuses> GetBCDataStatus(TenantSetup tenantSetup)
        {
            DataStatuses bcDataStatuses = await _bcDataStatusRepository.GetDataStatuses(tenantSetup);
            if (bcDataStatuses.ErrorInBCResponse)
            {
                await CreateErrorLogEntry(bcDataStatuses.ErrorMessageBC, "", "");
            }

            return bcDataStatuses;
        }

        public async Task<List<DataStatus>> GetSQLDataStatus()
        {
            List<Company> sqlCompanies = await _sqlConfigRepository.GetBC2SQLCompanies();
            List<TableSchema> sqlTables = await _sqlConfigRepository.GetBC2SQLTablesConvertedNames();

            return await _sqlDataRepository.GetBC2SQLDataStatus(sqlCompanies, sqlTables);
        }

        public async Task<bool> IsBC2SQLFieldChanged(TenantSetup tenantSetup)
        {
            List<FieldSchema> bcFields = await GetBCFields(tenantSetup);
            _sqlFields = await GetSQLFields();

            // Fields are sorted by TableID, then FieldID, on both sides, so ordering differences
            // alone never count as a change.
            if (bcFields.OrderBy(x => x.TableID).ThenBy(x => x.FieldID).SequenceEqual(_sqlFields.OrderBy(x => x.TableID).ThenBy(x => x.FieldID), new EqualityComparer.FieldEquality())) return false;

            return true;
        }

        public async Task<List<TableSchema>> GetBCTablesWithFields(TenantSetup tenantSetup)
        {
            List<TableSchema> tables = await GetBCTables(tenantSetup);

            foreach (TableSchema table in tables)
            {
                // Assigns Fields on the cached table objects themselves, so the cached list is
                // modified in place.
                table.Fields = await GetBCFieldsByTable(tenantSetup, table);
            }

            return tables;
        }

        private async Task<List<FieldSchema>> GetBCFieldsByTable(TenantSetup tenantSetup, TableSchema table)
        {
            if (_bcFields == null || _bcFields.Count == 0)
            {
                _bcFields = (await _bcConfigRepository.GetSchemaAsync(tenantSetup)).Fields;
            }

            // Filters the cached BC fields down to those whose TableID matches this table.
            return _bcFields.Where(x => x.TableID == table.TableId).ToList();
        }

        public async Task<bool> TablesToReCreate()
        {
            return await _sqlConfigRepository.TablesToReCreateExist();
        }

        public async Task<bool> HasBCRecordsBeenDeleted(TenantSetup tenantSetup)
        {
            DataStatuses bcDataStatusesResult = await _bcDataStatusRepository.GetDataStatuses(tenantSetup);
            if (bcDataStatusesResult.ErrorInBCResponse)
            {
                await CreateErrorLogEntry(bcDataStatusesResult.ErrorMessageBC, "", "");
                // A BC read error returns false here, so it is reported as no deletion, unlike the
                // change checks that treat errors as changes.
                return false;
            }

            List<Company> sqlCompanies = await _sqlConfigRepository.GetBC2SQLCompanies();
            List<TableSchema> sqlTables = await _sqlConfigRepository.GetBC2SQLTablesConvertedNames();

            List<DataStatus> sqlDataStatuses = await _sqlDataRepository.GetBC2SQLDataStatus(sqlCompanies, sqlTables);

            foreach (DataStatus bcDataStatus in bcDataStatusesResult.StatusList)
            {
                // Rows are matched on TableId and CompanyId, and BC rows with no SQL counterpart
                // are skipped. For example, 90 records in BC against 100 in SQL returns true at
                // the first such row.
                DataStatus sqlDataStatus = sqlDataStatuses.Where(x => x.TableId == bcDataStatus.TableId && x.CompanyId == bcDataStatus.CompanyId).FirstOrDefault();
                if (sqlDataStatus != null && bcDataStatus.TotalRecords < sqlDataStatus.TotalRecords)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
