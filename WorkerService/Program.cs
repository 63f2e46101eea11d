/*
 * Builds the generic host, registers the services through AddServices and runs Worker as its
 * hosted service until the host stops. Registration picks one warehouse provider from
 * configuration and fails at startup on any other value. It then adds the BC client and worker
 * services, which are the same for both providers.
 */
using BC;
using BC.Interface;
using MSSQL;
using MSSQL.Interface;
using PostgreSQL;
using PostgreSQL.Interface;
using Shared.SQL;
using Shared.SQL.Interface;
using WorkerService.Interface;

namespace WorkerService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            AddServices(builder.Services, builder.Configuration);
            builder.Services.AddHostedService<Worker>();
            builder.Build().Run();
        }

        /// <summary>
        /// The program's whole wiring: the warehouse provider chosen by DbOptions.Provider, the BC
        /// client over one HttpClient, and the services. Repositories and services are scoped, so
        /// the worker gets fresh ones (and fresh HeartBeatService caches) for every cycle.
        /// </summary>
        public static void AddServices(IServiceCollection services, IConfiguration configuration)
        {
            // A missing DbOptions section yields a default DbOptions, so the switch below still
            // runs and throws unless that default's Provider is one of the two names.
            DbOptions dbOptions = configuration.GetSection("DbOptions").Get<DbOptions>() ?? new DbOptions();

            // The match is case-sensitive: "postgresql" or "MsSql" fall to the default branch.
            switch (dbOptions.Provider)
            {
                case "PostgreSQL":
                    services.AddSingleton<PostgreSQLUtilities>();
                    // Both interfaces resolve to the one registered concrete instance, so the
                    // provider's utilities exist once for the whole process.
                    services.AddSingleton<IPostgreSQLUtilities>(sp => sp.GetRequiredService<PostgreSQLUtilities>());
                    services.AddSingleton<ISQLUtilities>(sp => sp.GetRequiredService<PostgreSQLUtilities>());
                    services.AddScoped<ISQLConfigRepository, PostgreSQLConfigRepository>();
                    services.AddScoped<ISQLDataRepository, PostgreSQLDataRepository>();
                    services.AddScoped<ISQLLogRepository, PostgreSQLLogRepository>();
                    break;
                case "MSSQL":
                    services.AddSingleton<MSSQLUtilities>();
                    services.AddSingleton<IMSSQLUtilities>(sp => sp.GetRequiredService<MSSQLUtilities>());
                    services.AddSingleton<ISQLUtilities>(sp => sp.GetRequiredService<MSSQLUtilities>());
                    services.AddScoped<ISQLConfigRepository, MSSQLConfigRepository>();
                    services.AddScoped<ISQLDataRepository, MSSQLDataRepository>();
                    services.AddScoped<ISQLLogRepository, MSSQLLogRepository>();
                    break;
                default:
                    // Thrown while registering services, so the host is never built with an
                    // unknown provider.
                    throw new InvalidOperationException($"DbOptions:Provider '{dbOptions.Provider}' is not supported: use \"PostgreSQL\" or \"MSSQL\".");
            }

            // One HttpClient for the process, shared by every consumer that takes an HttpClient,
            // RemoteLogService included.
            services.AddSingleton<HttpClient>();
            services.AddSingleton<IBCUrlBuilder, BCUrlBuilder>();
            services.AddSingleton<IBCAuthService, BCAuthService>();
            services.AddScoped<IBCConfigRepository, BCConfigRepository>();
            services.AddScoped<IBCDataRepository, BCDataRepository>();
            services.AddScoped<IBCDataStatusRepository, BCDataStatusRepository>();
            services.AddScoped<IBCDataDeltaRepository, BCDataDeltaRepository>();

            services.AddScoped<IRemoteLogService, RemoteLogService>();
            services.AddScoped<IHeartBeatService, HeartBeatService>();
            services.AddScoped<ISynchService, SynchService>();
            services.AddScoped<IEmailService, EmailService>();
            // Worker reads its local time and waits its delays through this TimeProvider.
            services.AddSingleton(TimeProvider.System);
        }
    }
}
