/*
 * Builds one isolated end-to-end world per test: a fresh temp folder holding a copy of
 * bc-data.json, the StandIn web app serving that copy on a loopback port chosen by the OS, and the
 * program's host built through Program.AddServices, with the Worker and a settable TestClock
 * added, pointed at that app's URLs and at a PostgreSQL database. Each harness has a random
 * EnvironmentCode that scopes its rows in the bc2sql tables and names its warehouse schemas, which
 * DisposeAsync drops. Tests change BC's side through Edit, drive the worker with CycleAsync and
 * read SQL through RowsAsync, which always binds @env. Parallel test runs are off for the
 * assembly, which matters because POSTMARK_OUTBOX is process-wide and is set per harness.
 */
using System.Text.Json;
using BusinessCentral;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using WorkerService;
using WorkerService.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests;

/// <summary>
/// Tests' clock: a settable local time for the worker's verify schedule.
/// </summary>
public sealed class TestClock : TimeProvider
{
    /// <summary>
    /// Starts at the real current time; tests move it by setting Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// The UTC instant is derived from Now, so code that asks for local time through LocalTimeZone
    /// sees Now in this machine's zone.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now.ToUniversalTime();
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Local;
}

/// <summary>
/// One test's world: the BC stand-in on a loopback port with its own copy of the data file, this
/// machine's PostgreSQL under an EnvironmentCode of its own, and the program's own wiring
/// (Program.AddServices) with the real Worker on top.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// BACKEND_TEST_PG, when set, replaces the default local connection string.
    /// </summary>
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("BACKEND_TEST_PG")
        ?? "Host=localhost;Port=5432;Database=bc2sql_test;Username=postgres;Password=postgres";
    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase; indentation keeps
    /// the file readable after Edit rewrites it.
    /// </summary>
    private static readonly JsonSerializerOptions DataJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly WebApplication _standIn;
    /// <summary>
    /// 't' followed by the first 12 hex digits of a GUID, 13 characters in all; it is both the
    /// environment_code in the bc2sql tables and the warehouse schema name, with '__stg' appended
    /// for staging.
    /// </summary>
    public string EnvironmentCode { get; } = "t" + Guid.NewGuid().ToString("N")[..12];
    public string Folder { get; }
    public string DataFile => Path.Combine(Folder, "bc-data.json");
    /// <summary>
    /// BuildProgramAsync publishes this path through POSTMARK_OUTBOX, so sent mail lands inside
    /// this harness's folder.
    /// </summary>
    public string Outbox => Path.Combine(Folder, "outbox");
    public string BcUrl { get; }
    public TestClock Clock { get; } = new();
    /// <summary>
    /// Host and Worker are assigned in BuildProgramAsync before CreateAsync returns.
    /// </summary>
    public IHost Host { get; private set; } = null!;
    public Worker Worker { get; private set; } = null!;

    private Harness(WebApplication standIn, string bcUrl, string folder)
    {
        _standIn = standIn;
        Folder = folder;
        BcUrl = bcUrl;
    }

    /// <summary>
    /// provider goes into DbOptions:Provider, and the database is prepared only for "PostgreSQL";
    /// settings are added as a later configuration source, so any key in them overrides the
    /// harness's value for the same key.
    /// </summary>
    public static async Task<Harness> CreateAsync(string provider = "PostgreSQL", Dictionary<string, string?>? settings = null)
    {
        string folder = Directory.CreateTempSubdirectory("backend-test").FullName;
        string dataFile = Path.Combine(folder, "bc-data.json");
        // Each harness copies the data file from the test output folder, so Edit never touches the
        // shipped file or another harness's copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "bc-data.json"), dataFile);
        // Port 0 lets the OS pick a free port.
        WebApplication standIn = StandIn.Build(["--urls", "http://127.0.0.1:0", "--DataFile", dataFile, "--Logging:LogLevel:Default", "Warning"]);
        await standIn.StartAsync();
        // The bound address is read from Urls only after StartAsync, once the real port is known.
        Harness harness = new(standIn, standIn.Urls.First(), folder);
        await harness.BuildProgramAsync(provider, settings);
        return harness;
    }

    private async Task BuildProgramAsync(string provider, Dictionary<string, string?>? settings)
    {
        // PostmarkClient reads this variable on every send, so it must name this harness's outbox
        // while its worker runs.
        Environment.SetEnvironmentVariable("POSTMARK_OUTBOX", Outbox);
        HostApplicationBuilder builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DbOptions:Provider"] = provider,
            ["ConnectionStrings:PostgreSql"] = ConnectionString,
            ["EnvironmentCode"] = EnvironmentCode,
            ["BusinessCentral:LoginUrl"] = BcUrl + "/login/",
            ["BusinessCentral:ApiUrl"] = BcUrl + "/bc/v2.0/",
            ["RemoteLogUrl"] = BcUrl + "/remote-log",
            ["Logging:LogLevel:Default"] = "Warning"
        });
        builder.Configuration.AddInMemoryCollection(settings ?? new());
        // The program's own registrations come first; the Worker and the clock are added
        // afterwards.
        Program.AddServices(builder.Services, builder.Configuration);
        builder.Services.AddHostedService<Worker>();
        // Registered after AddServices, so resolving TimeProvider yields Clock, since the last
        // registration wins.
        builder.Services.AddSingleton<TimeProvider>(Clock);
        Host = builder.Build();
        // AddHostedService registers the worker as an IHostedService, so it is picked out of that
        // list; building the host does not start it.
        Worker = (Worker)Host.Services.GetServices<IHostedService>().Single(s => s is Worker);

        if (provider == "PostgreSQL")
        {
            // setup.sql runs once per harness against the same shared database.
            await ExecuteAsync(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "setup.sql")));
            BcData data = Data();
            // aad_tenant_id is also set to the environment code, giving each harness a distinct
            // tenant; the environment name is the data file's first environment.
            await ExecuteAsync("insert into bc2sql.tenant_setup (environment_code, client_id, client_secret, environment_name, aad_tenant_id) values (@p0, @p1, @p2, @p3, @p4)",
                EnvironmentCode, data.ClientId, data.ClientSecret, data.Environments[0], EnvironmentCode);
        }
    }

    /// <summary>The worker's start step (EnsureBC2SQLTables), then one cycle.</summary>
    public async Task<TimeSpan> StartAndCycleAsync()
    {
        await Service<IHeartBeatService>(s => s.EnsureBC2SQLTables());
        return await CycleAsync();
    }

    /// <summary>
    /// Runs exactly one worker cycle and returns its TimeSpan.
    /// </summary>
    public Task<TimeSpan> CycleAsync(CancellationToken token = default) => Worker.RunCycleAsync(token);

    /// <summary>
    /// Each call creates and disposes its own scope, so scoped services do not keep state from one
    /// call to the next.
    /// </summary>
    public async Task Service<T>(Func<T, Task> use) where T : notnull
    {
        using IServiceScope scope = Host.Services.CreateScope();
        await use(scope.ServiceProvider.GetRequiredService<T>());
    }

    /// <summary>
    /// The file is read anew on each call, so values written back to it during a cycle are seen.
    /// </summary>
    public BcData Data() => JsonSerializer.Deserialize<BcData>(File.ReadAllText(DataFile), DataJson)!;

    /// <summary>
    /// A whole-file read, change and write; tests rely on the change being seen by the next cycle.
    /// </summary>
    public void Edit(Action<BcData> change)
    {
        BcData data = Data();
        change(data);
        File.WriteAllText(DataFile, JsonSerializer.Serialize(data, DataJson));
    }

    /// <summary>
    /// Page size 2: the first company's first customer page ends at its second SystemId in order.
    /// </summary>
    public string FirstCustomerPageEnd()
    {
        BcData data = Data();
        // Ordinal order of the GUID text: if the first company has customers with SystemIds a, b,
        // c in that order, this returns b.
        return data.Records.Where(r => r.TableId == 18 && r.CompanyId == data.Companies[0].Id).Select(r => r.SystemId.ToString()).Order(StringComparer.Ordinal).ElementAt(1);
    }

    public async Task ExecuteAsync(string sql, params object[] values)
    {
        await using NpgsqlConnection connection = new(ConnectionString);
        await connection.OpenAsync();
        await using NpgsqlCommand command = new(sql, connection);
        // Values bind to @p0, @p1 and so on, in order.
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("p" + i, values[i]);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<List<object?[]>> RowsAsync(string sql, params object[] values)
    {
        await using NpgsqlConnection connection = new(ConnectionString);
        await connection.OpenAsync();
        await using NpgsqlCommand command = new(sql, connection);
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("p" + i, values[i]);
        // @env is bound on every query, so tests can filter by environment without passing it.
        command.Parameters.AddWithValue("env", EnvironmentCode);
        List<object?[]> rows = new();
        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            object?[] row = new object?[reader.FieldCount];
            // DBNull becomes null, so callers compare with plain nulls.
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// First column of the first row; an empty result throws, and ChangeType turns for example a
    /// bigint count(*) into the int asked for.
    /// </summary>
    public async Task<T> ScalarAsync<T>(string sql, params object[] values) => (T)Convert.ChangeType((await RowsAsync(sql, values))[0][0]!, typeof(T));

    /// <summary>The errors this environment logged.</summary>
    public async Task<List<string>> ErrorsAsync()
        => (await RowsAsync("select message from bc2sql.log where environment_code = @env and type = 'Error' order by id")).Select(r => (string)r[0]!).ToList();

    public async ValueTask DisposeAsync()
    {
        // The program's host goes first, before the app and the database it talks to.
        Host.Dispose();
        await _standIn.StopAsync();
        await _standIn.DisposeAsync();
        try
        {
            // Only this environment's two warehouse schemas are dropped, and its bc2sql rows stay;
            // the name is interpolated, hence the quoting, and a database error here is swallowed
            // so cleanup cannot fail a test.
            await ExecuteAsync($"drop schema if exists \"{EnvironmentCode}\" cascade; drop schema if exists \"{EnvironmentCode}__stg\" cascade;");
        }
        catch (NpgsqlException)
        {
        }
    }
}
