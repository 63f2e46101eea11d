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
}
