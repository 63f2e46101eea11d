using System.Text.Json;
using System.Text.Json.Nodes;
using BusinessCentral;
using Xunit;

namespace BackEnd.Tests;

/// <summary>
/// One short test a job of ../shared/JOBS.md, through the program's own wiring and the worker's
/// one-cycle method, against PostgreSQL and the BC stand-in.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Job01_StartProvisionsTheWarehouse_AndASecondStartMigrates()
    {
        await using Harness h = await Harness.CreateAsync();
        using CancellationTokenSource stop = new();
        await h.Worker.StartAsync(stop.Token);
        // The first cycle has run once BC's companies reached SQL.
        for (int i = 0; i < 100 && (await h.RowsAsync("select 1 from information_schema.tables where table_schema = 'bc2sql' and table_name = 'company'")).Count == 0; i++)
        {
            await Task.Delay(100);
        }
        for (int i = 0; i < 100 && (await h.RowsAsync("select 1 from bc2sql.company where environment_code = @env")).Count == 0; i++)
        {
            await Task.Delay(100);
        }
        await h.Worker.StopAsync(CancellationToken.None);

        string[] tables = { "company", "field", "log", "log_email", "log_email_exclusion", "table", "table_recreate", "table_recreate_progress" };
        foreach (string table in tables)
        {
            Assert.Single(await h.RowsAsync("select 1 from information_schema.tables where table_schema = 'bc2sql' and table_name = @p0", table));
        }
        Assert.Equal(2, (await h.RowsAsync("select 1 from information_schema.schemata where schema_name in (@env, @env || '__stg')")).Count);
        Assert.Equal(Shared.SQL.LogEmailExclusionDefaults.Defaults.Length, await h.ScalarAsync<int>("select count(*) from bc2sql.log_email_exclusion where environment_code = @env"));

        // Stopping may have cancelled the first cycle's recreate; the second start logs nothing new.
        int errorsBefore = (await h.ErrorsAsync()).Count;
        await h.StartAndCycleAsync();
        Assert.Equal(Shared.SQL.LogEmailExclusionDefaults.Defaults.Length, await h.ScalarAsync<int>("select count(*) from bc2sql.log_email_exclusion where environment_code = @env"));
        Assert.Equal(errorsBefore, (await h.ErrorsAsync()).Count);
    }

    private static readonly Guid Cronus = Guid.Parse("6513270e-269e-4d37-b2a7-4de452e6b438");
    private static readonly Guid Fabrikam = Guid.Parse("d23f0824-128b-4f33-8c5c-7fd0a6a3a450");

    private static Task<int> CountAsync(Harness h, string table, string companyCode)
        => h.ScalarAsync<int>($"select count(*) from \"{h.EnvironmentCode}\".{table} where companycode = @p0", companyCode);

    [Fact]
    public async Task Job02_NoStandardCompany_IsLoggedAndEndsTheCycle()
    {
        await using Harness h = await Harness.CreateAsync();
        h.Edit(d => d.Companies.Clear());

        await h.StartAndCycleAsync();

        Assert.Contains("No companies were returned from Business Central.", await h.ErrorsAsync());
        Assert.Empty(await h.RowsAsync("select 1 from bc2sql.table where environment_code = @env"));
    }

    [Fact]
    public async Task Job03_BCSetupGate_CredentialsStatusAndAppVersion()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.ExecuteAsync("update bc2sql.tenant_setup set client_secret = 'wrong' where environment_code = @p0", h.EnvironmentCode);
        await h.StartAndCycleAsync();
        Assert.Contains(await h.ErrorsAsync(), e => e.Contains("AADSTS7000215"));

        await h.ExecuteAsync("update bc2sql.tenant_setup set client_secret = @p1 where environment_code = @p0", h.EnvironmentCode, h.Data().ClientSecret);
        h.Edit(d => d.Setup["status"] = 0);
        await h.CycleAsync();
        Assert.Single(await h.ErrorsAsync());

        h.Edit(d => { d.Setup["status"] = 1; d.Setup["appVersion"] = ""; });
        await h.CycleAsync();
        Assert.Contains(await h.ErrorsAsync(), e => e.Contains("app version ''") && e.Contains("service version '0.1.0.0'"));
        Assert.Empty(await h.RowsAsync("select 1 from bc2sql.company where environment_code = @env"));
        Assert.Null(h.Data().Setup["lastCheck"]);
    }

    [Fact]
    public async Task Job04_NewEnvironmentName_IsProbedWrittenToSetupAndClearedInBC()
    {
        await using Harness h = await Harness.CreateAsync();
        h.Edit(d => { d.Environments.Add("Sandbox2"); d.Setup["newEnvironmentName"] = "Sandbox2"; });

        await h.StartAndCycleAsync();

        Assert.Equal("Sandbox2", await h.ScalarAsync<string>("select environment_name from bc2sql.tenant_setup where environment_code = @env"));
        Assert.Equal("", h.Data().Setup["newEnvironmentName"]!.GetValue<string>());
        // The next cycle runs on the renamed environment alone.
        h.Edit(d => d.Environments.Remove("Production"));
        await h.CycleAsync();
        Assert.Equal(2, (await h.RowsAsync("select 1 from bc2sql.company where environment_code = @env")).Count);
        Assert.Empty(await h.ErrorsAsync());
    }

    [Fact]
    public async Task Job04_UnreachableNewEnvironment_IsNotWritten()
    {
        await using Harness h = await Harness.CreateAsync();
        h.Edit(d => d.Setup["newEnvironmentName"] = "Missing");

        await h.StartAndCycleAsync();

        Assert.Equal("Production", await h.ScalarAsync<string>("select environment_name from bc2sql.tenant_setup where environment_code = @env"));
        Assert.Contains(await h.ErrorsAsync(), e => e.Contains("Environment 'Missing' does not exist"));
    }

    [Fact]
    public async Task Job05_ResetFlag_ClearsThisEnvironmentAndIsClearedInBC()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        await h.Service<WorkerService.Interface.IHeartBeatService>(s => s.LogError("marker before reset"));
        await h.ExecuteAsync($"update \"{h.EnvironmentCode}\".customer set name = 'changed in SQL'");
        h.Edit(d => d.Setup["resetBC2SQLDatabase"] = true);

        await h.CycleAsync();

        Assert.False(h.Data().Setup["resetBC2SQLDatabase"]!.GetValue<bool>());
        Assert.DoesNotContain("marker before reset", await h.ErrorsAsync());
        // The warehouse was emptied and filled again from BC in the same cycle.
        Assert.Empty(await h.RowsAsync($"select 1 from \"{h.EnvironmentCode}\".customer where name = 'changed in SQL'"));
        Assert.Equal(3, await CountAsync(h, "customer", "CRONUS"));
    }

    [Fact]
    public async Task Job06_Heartbeat_LastCheckMovesEachCycle()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        DateTimeOffset first = h.Data().Setup["lastCheck"]!.GetValue<DateTimeOffset>();
        await h.CycleAsync();
        Assert.True(h.Data().Setup["lastCheck"]!.GetValue<DateTimeOffset>() > first);
    }

    [Fact]
    public async Task Job07_Recipients_AreInsertedUpdatedAndDeleted()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        h.Edit(d =>
        {
            d.LogEmails.RemoveAll(e => e.Email == "finance@example.com");
            d.LogEmails.Single(e => e.Email == "ops@example.com").NotifyInterval = 5;
            d.LogEmails.Add(new BcLogEmail { Email = "new@example.com", NotifyInterval = 15 });
        });

        await h.CycleAsync();

        List<object?[]> rows = await h.RowsAsync("select email, notify_interval from bc2sql.log_email where environment_code = @env order by email");
        Assert.Equal(new[] { "new@example.com:15", "ops@example.com:5" }, rows.Select(r => $"{r[0]}:{r[1]}"));
    }

    [Fact]
    public async Task Job08_Companies_InsertUpdateDeleteExcludeIncludeAndNewCode()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        Assert.Equal(3, await CountAsync(h, "sales_header", "FABRIKAM"));

        // Exclude: its rows leave every table.
        h.Edit(d => d.Companies.Single(c => c.Id == Fabrikam).Include = false);
        await h.CycleAsync();
        Assert.Equal(0, await CountAsync(h, "sales_header", "FABRIKAM"));
        Assert.Equal(0, await CountAsync(h, "customer", "FABRIKAM"));
        Assert.Equal(3, await CountAsync(h, "customer", "CRONUS"));

        // Include again: a recreate is queued, and the next cycle brings the rows back.
        h.Edit(d => d.Companies.Single(c => c.Id == Fabrikam).Include = true);
        await h.CycleAsync();
        Assert.Equal(2, (await h.RowsAsync("select 1 from bc2sql.table_recreate where environment_code = @env and reason = 'Include Company Changed'")).Count);
        await h.CycleAsync();
        Assert.Equal(3, await CountAsync(h, "sales_header", "FABRIKAM"));

        // A new code and a new name; a new company; a removed company.
        Guid added = Guid.NewGuid();
        h.Edit(d =>
        {
            BcCompany cronus = d.Companies.Single(c => c.Id == Cronus);
            cronus.Code = "CRONUS2";
            cronus.Name = "CRONUS Renamed";
            d.Companies.RemoveAll(c => c.Id == Fabrikam);
            d.Companies.Add(new BcCompany { Id = added, Name = "Contoso", DisplayName = "Contoso", Code = "CONTOSO", Include = true });
        });
        await h.CycleAsync();
        List<object?[]> companies = await h.RowsAsync("select company_name, company_code from bc2sql.company where environment_code = @env order by company_code");
        Assert.Equal(new[] { "Contoso:CONTOSO", "CRONUS Renamed:CRONUS2" }, companies.Select(r => $"{r[0]}:{r[1]}"));
        Assert.Equal(0, await CountAsync(h, "customer", "FABRIKAM"));
        Assert.Equal(2, (await h.RowsAsync("select 1 from bc2sql.table_recreate where environment_code = @env and reason = 'Company Code Changed'")).Count);
        await h.CycleAsync();
        Assert.Equal(3, await CountAsync(h, "customer", "CRONUS2"));
        Assert.Equal(0, await CountAsync(h, "customer", "CRONUS"));
        Assert.Empty(await h.ErrorsAsync());
    }
}
