using Shared.Model;
using WorkerService.Interface;

namespace WorkerService
{
    /// <summary>
    /// Runs one sync cycle after another. Each cycle gets its own DI scope, because
    /// HeartBeatService caches the BC lists of one cycle in its fields.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<Worker> _logger;
        private readonly string _serviceVersion = typeof(Worker).Assembly.GetName().Version?.ToString() ?? "";

        // Local times of the last active-table verify and the last nightly run; null until the
        // first one, so the first cycle runs both.
        private DateTime? _lastActiveVerify;
        private DateTime? _lastNightlyRun;

        public Worker(IServiceScopeFactory scopeFactory, TimeProvider timeProvider, ILogger<Worker> logger)
        {
            _scopeFactory = scopeFactory;
            _timeProvider = timeProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IHeartBeatService>().EnsureBC2SQLTables();
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan wait;
                try
                {
                    wait = await RunCycleAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    // Only reached when the log table itself can't be written.
                    _logger.LogError(ex, "Sync cycle failed");
                    wait = TimeSpan.FromMinutes(1);
                }

                try
                {
                    await Task.Delay(wait, _timeProvider, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs exactly one sync cycle and returns the time to wait before the next one: BC's
        /// SynchInterval in minutes, or one minute when BC gave none.
        /// </summary>
        public async Task<TimeSpan> RunCycleAsync(CancellationToken stoppingToken)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IHeartBeatService heartBeat = scope.ServiceProvider.GetRequiredService<IHeartBeatService>();
            ISynchService synch = scope.ServiceProvider.GetRequiredService<ISynchService>();
            IEmailService email = scope.ServiceProvider.GetRequiredService<IEmailService>();

            TenantSetup? tenantSetup = null;
            Setup? bcSetup = null;

            async Task Log(SyncResult syncResult)
            {
                await heartBeat.LogSyncResult(syncResult);
                foreach (string info in syncResult.InfoList)
                {
                    await heartBeat.LogInformation(bcSetup!.LogLevel, info);
                }
            }

            // The steps in the order the services force: fields need their tables, a recreate
            // needs companies, tables and fields, the status needs the data. Each return ends the
            // cycle early.
            async Task RunSteps()
            {
                tenantSetup = await heartBeat.GetTenantSetup();
                if (!string.IsNullOrEmpty(tenantSetup.SetupError))
                {
                    await heartBeat.LogError(tenantSetup.SetupError);
                    return;
                }

                if (string.IsNullOrEmpty(tenantSetup.DefaultCompanyId) && !await heartBeat.SetDefaultCompanyId(tenantSetup))
                {
                    return;
                }

                bcSetup = await heartBeat.GetBCSetup(tenantSetup);
                if (!await heartBeat.IsBC2SQLStatusReady(bcSetup))
                {
                    return;
                }
                if (!heartBeat.IsAppCompatible(bcSetup, _serviceVersion))
                {
                    await heartBeat.LogError($"BC2SQL app version '{bcSetup.AppVersion}' is not compatible with the service version '{_serviceVersion}'.");
                    return;
                }

                // A rename ends the cycle; the next one reads the renamed setup.
                if (!string.IsNullOrEmpty(bcSetup.NewEnvironmentName))
                {
                    if (await heartBeat.CanConnectToEnvironment(bcSetup, tenantSetup))
                    {
                        await heartBeat.ChangeEnvironmentName(bcSetup, tenantSetup);
                    }
                    return;
                }

                if (heartBeat.ShouldResetBC2SqlDatabase(bcSetup))
                {
                    await heartBeat.ResetBC2SQLDatabase(tenantSetup);
                    await heartBeat.EnsureBC2SQLTables();
                }

                await heartBeat.UpdateLastCheck(tenantSetup);

                if (await heartBeat.IsBC2SQLLogEmailChanged(tenantSetup))
                {
                    await Log(await synch.SynchronizeLogEmails(await heartBeat.GetBCLogEmails(tenantSetup), await heartBeat.GetSQLLogEmails()));
                }

                if (await heartBeat.IsBC2SQLCompanyChanged(tenantSetup))
                {
                    await Log(await synch.SynchronizeCompany(await heartBeat.GetBCCompanies(tenantSetup), await heartBeat.GetSQLCompanies()));
                }

                TableStatus tableStatus = await heartBeat.IsBC2SQLTableChanged(tenantSetup);
                if (!tableStatus.ErrorInBCResponse && tableStatus.TableChanged)
                {
                    await Log(await synch.SynchronizeTable(await heartBeat.GetBCTablesWithFields(tenantSetup), await heartBeat.GetSQLTables()));
                }

                if (await heartBeat.IsBC2SQLFieldChanged(tenantSetup))
                {
                    await Log(await synch.SynchronizeField(await heartBeat.GetBCFields(tenantSetup), await heartBeat.GetSQLFields()));
                }

                if (await heartBeat.TablesToReCreate())
                {
                    await Log(await synch.ReCreateTables(tenantSetup, stoppingToken));
                }

                await Log(await synch.SynchronizeDataDelta(tenantSetup));

                // SynchronizeDeletedRecords corrects this list in place for UpdateStatusInBC.
                List<DataStatus> sqlDataStatuses = await heartBeat.GetSQLDataStatus();
                if (await heartBeat.HasBCRecordsBeenDeleted(tenantSetup))
                {
                    await Log(await synch.SynchronizeDeletedRecords(tenantSetup, await heartBeat.GetBCDataStatus(tenantSetup), sqlDataStatuses));
                }

                await Log(await synch.VerifyRecordsInSQL(tenantSetup));

                DateTime now = _timeProvider.GetLocalNow().DateTime;
                if (_lastActiveVerify == null || now - _lastActiveVerify.Value >= ActiveTables.VerifyInterval)
                {
                    _lastActiveVerify = now;
                    await Log(await synch.VerifyRecentChanges(tenantSetup, true));
                }
                if (now.Hour >= ActiveTables.NightlyVerifyHour && _lastNightlyRun?.Date != now.Date)
                {
                    _lastNightlyRun = now;
                    await Log(await synch.VerifyRecentChanges(tenantSetup, false));
                    await Log(await synch.RunStatisticsMaintenanceAsync());
                }

                await Log(await synch.UpdateStatusInBC(tenantSetup, sqlDataStatuses));
            }

            try
            {
                await RunSteps();
            }
            catch (Exception ex)
            {
                await heartBeat.LogException(ex);
            }

            // Alerts go out also after a cycle that ended early, since its errors are in the log.
            List<Company> sqlCompanies = await heartBeat.GetSQLCompanies();
            string companyName = sqlCompanies.FirstOrDefault(x => x.CompanyId.ToString() == tenantSetup?.DefaultCompanyId)?.CompanyName ?? "";
            await email.CheckLogAndSendEmail(await heartBeat.GetSQLLogEmails(), companyName);

            return TimeSpan.FromMinutes(bcSetup?.SynchInterval > 0 ? bcSetup.SynchInterval : 1);
        }
    }
}
