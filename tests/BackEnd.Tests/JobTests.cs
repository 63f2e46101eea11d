/*
 * End-to-end tests, one or two per job, each building its own Harness and driving the real worker
 * one cycle at a time through StartAndCycleAsync and CycleAsync. BC's side is changed between
 * cycles by editing the harness's data file (companies, tables, fields, records, setup flags,
 * recipients, a page at which data paging fails) and SQL's side by direct statements. Assertions
 * then read the bc2sql tables, the environment's warehouse schema, the data file as written back
 * during the cycle, the remote-log file and the mail outbox. Counts such as three customers or
 * three sales headers per company follow from the shipped bc-data.json.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BusinessCentral;
using WorkerService.Interface;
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
        // Only this test starts the worker's own loop, so the start step and first cycle run in
        // the background and the test polls for their effects.
        await using Harness h = await Harness.CreateAsync();
        using CancellationTokenSource stop = new();
        await h.Worker.StartAsync(stop.Token);
        // The first cycle has run once BC's companies reached SQL.
        for (int i = 0; i < 100 && (await h.RowsAsync("select 1 from information_schema.tables where table_schema = 'bc2sql' and table_name = 'company'")).Count == 0; i++)
        {
            await Task.Delay(100);
        }
        // Each loop polls up to 100 times at 100 ms, about 10 seconds, first for the company table
        // to exist and then for this environment's rows; on timeout the loops simply end and the
        // assertions below fail.
        for (int i = 0; i < 100 && (await h.RowsAsync("select 1 from bc2sql.company where environment_code = @env")).Count == 0; i++)
        {
            await Task.Delay(100);
        }
        await h.Worker.StopAsync(CancellationToken.None);

        // The eight bc2sql tables the start step is expected to create.
        string[] tables = { "company", "field", "log", "log_email", "log_email_exclusion", "table", "table_recreate", "table_recreate_progress" };
        foreach (string table in tables)
        {
            Assert.Single(await h.RowsAsync("select 1 from information_schema.tables where table_schema = 'bc2sql' and table_name = @p0", table));
        }
        // The warehouse schema and its __stg staging schema, both named after the environment
        // code.
        Assert.Equal(2, (await h.RowsAsync("select 1 from information_schema.schemata where schema_name in (@env, @env || '__stg')")).Count);
        // One exclusion row per default; the second start below must leave the count unchanged
        // rather than add them again.
        Assert.Equal(Shared.SQL.LogEmailExclusionDefaults.Defaults.Length, await h.ScalarAsync<int>("select count(*) from bc2sql.log_email_exclusion where environment_code = @env"));

        // Stopping may have cancelled the first cycle's recreate; the second start logs nothing new.
        int errorsBefore = (await h.ErrorsAsync()).Count;
        await h.StartAndCycleAsync();
        Assert.Equal(Shared.SQL.LogEmailExclusionDefaults.Defaults.Length, await h.ScalarAsync<int>("select count(*) from bc2sql.log_email_exclusion where environment_code = @env"));
        Assert.Equal(errorsBefore, (await h.ErrorsAsync()).Count);

        // An install whose setup table is not there yet migrates as well.
        await h.ExecuteAsync("alter table bc2sql.tenant_setup rename to tenant_setup_kept");
        // The test passes as long as the start step completes without throwing while the setup
        // table is absent.
        try
        {
            await h.Service<IHeartBeatService>(s => s.EnsureBC2SQLTables());
        }
        finally
        {
            // Put back in finally so later harnesses on the shared database still find their setup
            // rows.
            await h.ExecuteAsync("alter table bc2sql.tenant_setup_kept rename to tenant_setup");
        }
    }

    /// <summary>
    /// Company ids from the shipped data file.
    /// </summary>
    private static readonly Guid Cronus = Guid.Parse("6513270e-269e-4d37-b2a7-4de452e6b438");
    private static readonly Guid Fabrikam = Guid.Parse("d23f0824-128b-4f33-8c5c-7fd0a6a3a450");

    /// <summary>
    /// Rows of one company code in this environment's warehouse table; the schema name is
    /// interpolated and therefore quoted.
    /// </summary>
    private static Task<int> CountAsync(Harness h, string table, string companyCode)
        => h.ScalarAsync<int>($"select count(*) from \"{h.EnvironmentCode}\".{table} where companycode = @p0", companyCode);

    [Fact]
    public async Task Job02_NoStandardCompany_IsLoggedAndEndsTheCycle()
    {
        await using Harness h = await Harness.CreateAsync();
        // With no companies, the cycle is expected to log an error and stop before any table
        // reaches bc2sql.table.
        h.Edit(d => d.Companies.Clear());

        await h.StartAndCycleAsync();

        Assert.Contains("No companies were returned from Business Central.", await h.ErrorsAsync());
        Assert.Empty(await h.RowsAsync("select 1 from bc2sql.table where environment_code = @env"));
    }

    [Fact]
    public async Task Job03_BCSetupGate_CredentialsStatusAndAppVersion()
    {
        await using Harness h = await Harness.CreateAsync();
        // A wrong secret makes the token request fail; the test looks for the AADSTS7000215 code
        // in the logged error.
        await h.ExecuteAsync("update bc2sql.tenant_setup set client_secret = 'wrong' where environment_code = @p0", h.EnvironmentCode);
        await h.StartAndCycleAsync();
        Assert.Contains(await h.ErrorsAsync(), e => e.Contains("AADSTS7000215"));

        await h.ExecuteAsync("update bc2sql.tenant_setup set client_secret = @p1 where environment_code = @p0", h.EnvironmentCode, h.Data().ClientSecret);
        // With valid credentials and status 0, exactly one error remains in total, the earlier
        // credential error, so status 0 itself logs no error.
        h.Edit(d => d.Setup["status"] = 0);
        await h.CycleAsync();
        Assert.Single(await h.ErrorsAsync());

        // Status 1 but an empty app version: the error names both versions, no company reaches
        // SQL, and lastCheck stays null while this check fails.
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
        // The new name must also be in the environment list to be reachable.
        h.Edit(d => { d.Environments.Add("Sandbox2"); d.Setup["newEnvironmentName"] = "Sandbox2"; });

        await h.StartAndCycleAsync();

        Assert.Equal("Sandbox2", await h.ScalarAsync<string>("select environment_name from bc2sql.tenant_setup where environment_code = @env"));
        // The flag is reset to an empty string in the data file, not removed.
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
        // Missing is not in the environment list, so the probe fails and the stored name stays
        // Production.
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
        // A marker logged before the reset; its absence afterwards shows the reset cleared this
        // environment's log rows.
        await h.Service<WorkerService.Interface.IHeartBeatService>(s => s.LogError("marker before reset"));
        // A change made only in SQL, which a refill from BC undoes.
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
        // lastCheck is read from the data file; the next cycle must store a later instant.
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
            // One recipient removed, one changed, one added; afterwards only the added and the
            // changed rows are expected, ordered by email.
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
        // Three sales headers for the company after the first cycle.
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
        // Two queued rows with this reason, matching the two tables 18 and 36 the data starts
        // with; they are queued in this cycle and the rows return only on the next.
        Assert.Equal(2, (await h.RowsAsync("select 1 from bc2sql.table_recreate where environment_code = @env and reason = 'Include Company Changed'")).Count);
        await h.CycleAsync();
        Assert.Equal(3, await CountAsync(h, "sales_header", "FABRIKAM"));

        // A new code and a new name; a new company; an excluded one with no code yet; a removed company.
        Guid added = Guid.NewGuid();
        h.Edit(d =>
        {
            BcCompany cronus = d.Companies.Single(c => c.Id == Cronus);
            cronus.Code = "CRONUS2";
            cronus.Name = "CRONUS Renamed";
            d.Companies.RemoveAll(c => c.Id == Fabrikam);
            d.Companies.Add(new BcCompany { Id = added, Name = "Contoso", DisplayName = "Contoso", Code = "CONTOSO", Include = true });
            // A company with a null code and Include false; its row is kept, and the null code
            // shows as nothing after the colon below.
            d.Companies.Add(new BcCompany { Id = Guid.NewGuid(), Name = "Uncoded", DisplayName = "Uncoded", Code = null!, Include = false });
        });
        await h.CycleAsync();
        List<object?[]> companies = await h.RowsAsync("select company_name, company_code from bc2sql.company where environment_code = @env order by company_code");
        // Ordered by company_code: CONTOSO sorts before CRONUS2, and PostgreSQL puts the null code
        // last in ascending order.
        Assert.Equal(new[] { "Contoso:CONTOSO", "CRONUS Renamed:CRONUS2", "Uncoded:" }, companies.Select(r => $"{r[0]}:{r[1]}"));
        Assert.Equal(0, await CountAsync(h, "customer", "FABRIKAM"));
        // Two recreates again, one per table, for the changed code; the next cycle moves the rows
        // to the new code.
        Assert.Equal(2, (await h.RowsAsync("select 1 from bc2sql.table_recreate where environment_code = @env and reason = 'Company Code Changed'")).Count);
        await h.CycleAsync();
        Assert.Equal(3, await CountAsync(h, "customer", "CRONUS2"));
        Assert.Equal(0, await CountAsync(h, "customer", "CRONUS"));
        Assert.Empty(await h.ErrorsAsync());
    }

    /// <summary>
    /// A record with a random SystemId and the current time; values are keyed by field number as
    /// text and stored as JsonElements, as BcRecord.Values holds them.
    /// </summary>
    private static BcRecord NewRecord(int tableId, Guid companyId, long rowVersion, Dictionary<string, object> values) => new()
    {
        TableId = tableId,
        CompanyId = companyId,
        SystemId = Guid.NewGuid(),
        RowVersion = rowVersion,
        ModifiedAt = DateTime.UtcNow,
        Values = values.ToDictionary(v => v.Key, v => JsonSerializer.SerializeToElement(v.Value))
    };

    /// <summary>
    /// Columns of one warehouse table in this environment's schema, with their data types, ordered
    /// by name.
    /// </summary>
    private static Task<List<object?[]>> ColumnsAsync(Harness h, string table)
        => h.RowsAsync("select column_name, data_type from information_schema.columns where table_schema = @env and table_name = @p0 order by column_name", table);

    [Fact]
    public async Task Job09_Tables_NewRenamedAndRemoved()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        h.Edit(d =>
        {
            // Table 18 renamed, table 36 removed along with its records, and a new table 27 with
            // one record added.
            d.Tables.Single(t => t.TableId == 18).TableName = "Customer Card";
            d.Tables.RemoveAll(t => t.TableId == 36);
            d.Records.RemoveAll(r => r.TableId == 36);
            d.Tables.Add(new BcTable
            {
                TableId = 27, TableName = "Item", PageSize = 10, Fields = new()
                {
                    new BcField { FieldNo = 1, FieldName = "No.", FieldType = "Code", PrimaryKey = true, FieldLength = 20 },
                    new BcField { FieldNo = 2000000000, FieldName = "$systemId", FieldType = "Guid", SystemId = true },
                    new BcField { FieldNo = 2000000003, FieldName = "SystemModifiedAt", FieldType = "DateTime" }
                }
            });
            d.Records.Add(NewRecord(27, Cronus, 2001, new() { ["1"] = "1000" }));
        });

        await h.CycleAsync();

        List<object?[]> tables = await h.RowsAsync("select table_id, table_name from bc2sql.table where environment_code = @env order by table_id");
        Assert.Equal(new[] { "18:Customer Card", "27:Item" }, tables.Select(r => $"{r[0]}:{r[1]}"));
        // Only the renamed and the new warehouse tables remain; the names show the mapping, for
        // example "Customer Card" becoming customer_card and "Item" becoming item.
        Assert.Equal(new[] { "customer_card", "item" }, (await h.RowsAsync("select table_name from information_schema.tables where table_schema = @env order by 1")).Select(r => (string)r[0]!));
        Assert.Equal(3, await CountAsync(h, "customer_card", "CRONUS"));
        Assert.Equal(1, await CountAsync(h, "item", "CRONUS"));
        // The removed table's field rows are gone from bc2sql.field as well.
        Assert.Empty(await h.RowsAsync("select 1 from bc2sql.field where environment_code = @env and table_id = 36"));
        Assert.Empty(await h.ErrorsAsync());
    }

    [Fact]
    public async Task Job10_Fields_AddedChangedAndRemoved()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        Guid image = Guid.NewGuid();
        h.Edit(d =>
        {
            BcTable customer = d.Tables.Single(t => t.TableId == 18);
            // Field 39 removed, field 2 widened to 150, two fields added, and field 60 of table 36
            // retyped to Integer.
            customer.Fields.RemoveAll(f => f.FieldNo == 39);
            customer.Fields.Single(f => f.FieldNo == 2).FieldLength = 150;
            customer.Fields.Add(new BcField { FieldNo = 102, FieldName = "E-Mail", FieldType = "Text", FieldLength = 80 });
            customer.Fields.Add(new BcField { FieldNo = 140, FieldName = "Image", FieldType = "Media" });
            d.Tables.Single(t => t.TableId == 36).Fields.Single(f => f.FieldNo == 60).FieldType = "Integer";
            foreach (BcRecord r in d.Records.Where(r => r.TableId == 18))
            {
                r.Values["102"] = JsonSerializer.SerializeToElement("info@example.com");
                r.Values["140"] = JsonSerializer.SerializeToElement(image);
            }
        });

        await h.CycleAsync();

        List<object?[]> columns = await ColumnsAsync(h, "customer");
        // Field 39 was the column blocked; the added "E-Mail" field becomes e_mail.
        Assert.DoesNotContain(columns, c => (string)c[0]! == "blocked");
        Assert.Contains(columns, c => (string)c[0]! == "e_mail");
        Assert.Equal(150, await h.ScalarAsync<int>("select character_maximum_length from information_schema.columns where table_schema = @env and table_name = 'customer' and column_name = 'name'"));
        // Every customer of the company carries the new e-mail text and the Media value, compared
        // with the Guid written into each record.
        Assert.Equal(3, await h.ScalarAsync<int>($"select count(*) from \"{h.EnvironmentCode}\".customer where e_mail = 'info@example.com' and image = @p0 and companycode = 'CRONUS'", image));
        Assert.Contains(await ColumnsAsync(h, "sales_header"), c => (string)c[0]! == "amount" && (string)c[1]! == "integer");
        // After the retype the amount 1250 is still read back from the integer column.
        Assert.Equal(1250, await h.ScalarAsync<int>($"select amount from \"{h.EnvironmentCode}\".sales_header where no_ = 'C101001'"));
        Assert.Empty(await h.ErrorsAsync());
    }

    [Fact]
    public async Task Job11_InterruptedRecreate_ResumesFromItsCheckpoint()
    {
        await using Harness h = await Harness.CreateAsync();
        // The failure is placed at the end of the first page of two customers, so two are staged
        // before the recreate fails.
        string firstPageEnd = h.FirstCustomerPageEnd();
        h.Edit(d => d.FailDataPageAt = firstPageEnd);

        await h.StartAndCycleAsync();
        Assert.Contains(await h.ErrorsAsync(), e => e.Contains("Recreate Table failed: Customer"));
        // The companies come in the warehouse's row order, so the other one may have completed first.
        List<object?[]> progress = await h.RowsAsync("select last_position, records_fetched, company_completed from bc2sql.table_recreate_progress where environment_code = @env and table_id = 18 and company_id = @p0", Cronus);
        // The checkpoint holds that page's last SystemId, 2 records fetched and the company not
        // completed; Single requires exactly one progress row for this company.
        Assert.Equal(new object?[] { firstPageEnd, 2, false }, Assert.Single(progress));
        Assert.Equal(2, await h.ScalarAsync<int>($"select count(*) from \"{h.EnvironmentCode}__stg\".customer where companycode = 'CRONUS'"));

        h.Edit(d => d.FailDataPageAt = null);
        // With the failure removed, the recreate continues from the checkpoint.
        await h.CycleAsync();

        Assert.Equal(3, await CountAsync(h, "customer", "CRONUS"));
        Assert.Equal(3, await CountAsync(h, "customer", "FABRIKAM"));
        // Six distinct SystemIds, three per company, so no staged row was fetched twice.
        Assert.Equal(6, await h.ScalarAsync<int>($"select count(distinct \"_$systemid\") from \"{h.EnvironmentCode}\".customer"));
        // Progress rows and the staging tables are removed once the recreate completes.
        Assert.Empty(await h.RowsAsync("select 1 from bc2sql.table_recreate_progress where environment_code = @env"));
        Assert.Empty(await h.RowsAsync("select 1 from information_schema.tables where table_schema = @env || '__stg'"));
    }

    [Fact]
    public async Task Job12_DataDelta_UpsertsChangedAndNewRecords_AndQueuesAnEmptyTable()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        // Row version 5001 is above the changed record's 5000, so the new maximum comes from the
        // added record.
        BcRecord added = NewRecord(18, Cronus, 5001, new() { ["1"] = "C40000", ["2"] = "Added Customer", ["39"] = " " });
        h.Edit(d =>
        {
            BcRecord changed = d.Records.First(r => r.TableId == 18 && r.CompanyId == Cronus);
            changed.Values["2"] = JsonSerializer.SerializeToElement("Changed Name");
            changed.RowVersion = 5000;
            d.Records.Add(added);
        });
        // Emptying one company's sales headers in SQL gives the delta step a company with no data,
        // which it answers by queueing a recreate.
        await h.ExecuteAsync($"delete from \"{h.EnvironmentCode}\".sales_header where companycode = 'FABRIKAM'");

        await h.CycleAsync();

        Assert.Equal(4, await CountAsync(h, "customer", "CRONUS"));
        Assert.Equal(5001L, await h.ScalarAsync<long>($"select max(syncrowversion) from \"{h.EnvironmentCode}\".customer where companycode = 'CRONUS'"));
        Assert.Single(await h.RowsAsync($"select 1 from \"{h.EnvironmentCode}\".customer where name = 'Changed Name' and syncrowversion = 5000"));
        // The recreate is only queued in this cycle, with recreated still null; the next cycle
        // refills the 3 rows.
        Assert.Single(await h.RowsAsync("select 1 from bc2sql.table_recreate where environment_code = @env and reason = 'No data in SQL for company FABRIKAM' and recreated is null"));
        await h.CycleAsync();
        Assert.Equal(3, await CountAsync(h, "sales_header", "FABRIKAM"));
    }

    [Fact]
    public async Task Job13_RecordsDeletedInBC_LeaveSQL()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        // One sales header of the second company, removed from BC below.
        BcRecord gone = h.Data().Records.First(r => r.TableId == 36 && r.CompanyId == Fabrikam);
        h.Edit(d => d.Records.RemoveAll(r => r.SystemId == gone.SystemId));

        await h.CycleAsync();

        // Two of three remain for that company, while the other company still has 3.
        Assert.Equal(2, await CountAsync(h, "sales_header", "FABRIKAM"));
        Assert.Empty(await h.RowsAsync($"select 1 from \"{h.EnvironmentCode}\".sales_header where \"_$systemid\" = @p0", gone.SystemId));
        Assert.Equal(3, await CountAsync(h, "sales_header", "CRONUS"));
        // UpdateStatusInBC sends the count after the delete.
        Assert.Equal(2, h.Data().StatusInputs.Single(s => s.TableID == 36 && s.CompanyID == Fabrikam).NoOfRecords);
    }

    [Fact]
    public async Task Job14_RowsMissingInSQL_AreFetchedAgain()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        // The lowest row version, so the delta watermark does not move.
        await h.ExecuteAsync($"delete from \"{h.EnvironmentCode}\".customer where syncrowversion = (select min(syncrowversion) from \"{h.EnvironmentCode}\".customer where companycode = 'CRONUS')");

        // No newer row version exists in BC, so only the count check can bring the deleted row
        // back.
        await h.CycleAsync();

        Assert.Equal(3, await CountAsync(h, "customer", "CRONUS"));
        Assert.Contains(await h.RowsAsync("select message from bc2sql.log where environment_code = @env and type = 'Info'"), r => ((string)r[0]!).StartsWith("Verify (count) added 1 missing records to table customer, company CRONUS"));
    }

    [Fact]
    public async Task Job15And16_RecentChangeVerify_ActiveEveryFiveMinutes_RestNightlyWithStatistics()
    {
        await using Harness h = await Harness.CreateAsync();
        // Midnight at the start of tomorrow in local time, with that day's UTC offset; the test
        // sets each time as an offset from it.
        DateTimeOffset day = new(DateTimeOffset.Now.Date.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now.Date.AddDays(1)));
        h.Clock.Now = day.AddHours(1);
        await h.StartAndCycleAsync();
        // Every BC record gets a recent ModifiedAt.
        h.Edit(d => { foreach (BcRecord r in d.Records) r.ModifiedAt = DateTime.UtcNow; });
        string schema = h.EnvironmentCode;
        // Outdate sets syncrowversion to 1 on one row in each table; a verify that visits a row is
        // expected to write a different version back.
        async Task Outdate() => await h.ExecuteAsync($"update \"{schema}\".sales_header set syncrowversion = 1 where no_ = 'C101001'; update \"{schema}\".customer set syncrowversion = 1 where no_ = 'C10000';");
        Task<long> Version(string table, string no) => h.ScalarAsync<long>($"select syncrowversion from \"{schema}\".{table} where no_ = @p0", no);

        // 01:03: within five minutes of the last active verify, before the nightly hour.
        await Outdate();
        h.Clock.Now = day.AddHours(1).AddMinutes(3);
        await h.CycleAsync();
        // At 01:03 no verify runs, so the row keeps version 1.
        Assert.Equal(1L, await Version("sales_header", "C101001"));

        // 01:06: the active table 36 is verified, the inactive table 18 waits for the night.
        h.Clock.Now = day.AddHours(1).AddMinutes(6);
        await h.CycleAsync();
        Assert.NotEqual(1L, await Version("sales_header", "C101001"));
        Assert.Equal(1L, await Version("customer", "C10000"));
        // No VACUUM has run on customer before the nightly hour.
        Assert.Null((await h.RowsAsync("select last_vacuum from pg_stat_user_tables where schemaname = @env and relname = 'customer'"))[0][0]);

        // 02:00: the nightly verify and VACUUM ANALYZE run once.
        h.Clock.Now = day.AddHours(2);
        await h.CycleAsync();
        Assert.NotEqual(1L, await Version("customer", "C10000"));
        object? vacuumed = null;
        // last_vacuum is polled for up to about 5 seconds, 50 times 100 ms, since PostgreSQL's
        // statistics views can lag behind the cycle.
        for (int i = 0; i < 50 && vacuumed == null; i++)
        {
            await Task.Delay(100);
            vacuumed = (await h.RowsAsync("select last_vacuum from pg_stat_user_tables where schemaname = @env and relname = 'customer'"))[0][0];
        }
        Assert.NotNull(vacuumed);

        await h.ExecuteAsync($"update \"{schema}\".customer set syncrowversion = 1 where no_ = 'C10000'");
        // At 03:00 the nightly verify does not run a second time, so the outdated customer row
        // keeps version 1.
        h.Clock.Now = day.AddHours(3);
        await h.CycleAsync();
        Assert.Equal(1L, await Version("customer", "C10000"));
        Assert.Empty(await h.ErrorsAsync());
    }

    [Fact]
    public async Task Job17_StatusGoesBackToBC()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();

        // The status inputs the worker sent back to BC, as recorded in the data file.
        List<BcStatusInput> inputs = h.Data().StatusInputs;
        BcStatusInput customer = inputs.Single(s => s.TableID == 18 && s.CompanyID == Cronus);
        Assert.Equal(3, customer.NoOfRecords);
        Assert.Equal(new DateTime(2026, 12, 3, 11, 15, 0, DateTimeKind.Utc), customer.LastModified!.Value.ToUniversalTime());
        // Five inputs: one for each of 2 tables times 2 companies, plus the general entry with
        // TableID 0.
        Assert.Equal(5, inputs.Count);
        BcStatusInput general = inputs.Single(s => s.TableID == 0);
        // The general entry carries an empty company id and a recent LastSynch.
        Assert.Equal(Guid.Empty, general.CompanyID);
        Assert.True(general.LastSynch > DateTime.UtcNow.AddMinutes(-5));
    }

    [Fact]
    public async Task Job18_ErrorsGoToTheLogTable_AndToTheRemoteLogWhenBCAsks()
    {
        await using Harness h = await Harness.CreateAsync();
        h.Edit(d => d.FailDataPageAt = h.FirstCustomerPageEnd());

        await h.StartAndCycleAsync();

        // Exactly one error starts with the recreate failure.
        string error = Assert.Single(await h.ErrorsAsync(), e => e.StartsWith("Recreate Table failed: Customer"));
        string remoteLog = Path.Combine(h.Folder, "remote-log.jsonl");
        // The remote log holds one JSON object per line; this run wrote exactly one.
        JsonObject entry = JsonNode.Parse(File.ReadLines(remoteLog).Single())!.AsObject();
        Assert.Equal(("demo-tenant", "Error"), (entry["tenantId"]!.GetValue<string>(), entry["type"]!.GetValue<string>()));
        Assert.StartsWith("Recreate Table failed: Customer", entry["message"]!.GetValue<string>());

        // With sendErrorLogs false, the repeated failure still adds a log row, 2 errors in total,
        // but no second remote-log line.
        h.Edit(d => d.Setup["sendErrorLogs"] = false);
        await h.CycleAsync();
        Assert.Equal(2, (await h.ErrorsAsync()).Count);
        Assert.Single(File.ReadLines(remoteLog));
    }

    /// <summary>
    /// Outbox files parsed as JSON and filtered by templateId; a missing folder means nothing was
    /// sent.
    /// </summary>
    private static List<JsonObject> Outbox(Harness h, long templateId)
        => Directory.Exists(h.Outbox)
            ? Directory.GetFiles(h.Outbox).Select(f => JsonNode.Parse(File.ReadAllText(f))!.AsObject()).Where(m => m["templateId"]!.GetValue<long>() == templateId).ToList()
            : new List<JsonObject>();

    [Fact]
    public async Task Job19_AlertsReachEachRecipientAfterItsInterval_AndOneDigestADay()
    {
        await using Harness h = await Harness.CreateAsync();
        h.Edit(d => d.FailDataPageAt = h.FirstCustomerPageEnd());

        await h.StartAndCycleAsync();
        List<JsonObject> alerts = Outbox(h, 45568713);
        // One message with this template per recipient, the error text carried in templateModel.
        Assert.Equal(new[] { "finance@example.com", "ops@example.com" }, alerts.Select(a => a["to"]!.GetValue<string>()).Order());
        Assert.StartsWith("Recreate Table failed: Customer", alerts[0]["templateModel"]!["errors"]![0]!["message"]!.GetValue<string>());

        // The same failure again within the interval: no second alert; the digest stays one a day.
        await h.CycleAsync();
        Assert.Equal(2, Outbox(h, 45568713).Count);
        // The expected count here depends on the wall clock's hour, not on TestClock: 2 from hour
        // 7, one per recipient, and 0 before.
        Assert.Equal(DateTime.Now.Hour >= 7 ? 2 : 0, Outbox(h, 45568712).Count);
    }

    [Fact]
    public async Task Job19_ExcludedErrors_SendNoAlert_AndABadAddressIsRefused()
    {
        await using Harness h = await Harness.CreateAsync();
        // A recipient with interval 0 whose address PostmarkClient refuses.
        h.Edit(d => d.LogEmails.Add(new BcLogEmail { Email = "not-an-address", NotifyInterval = 0 }));
        await h.StartAndCycleAsync();
        // The test expects this error text to send no alert.
        await h.Service<WorkerService.Interface.IHeartBeatService>(s => s.LogError("Tenant under maintenance, try later"));

        await h.CycleAsync();

        Assert.Empty(Outbox(h, 45568713));
        await h.Service<WorkerService.Interface.IHeartBeatService>(s => s.LogError("Something broke"));
        await h.CycleAsync();
        // Only the two valid recipients receive the alert, since the refused address produces no
        // outbox file.
        Assert.Equal(new[] { "finance@example.com", "ops@example.com" }, Outbox(h, 45568713).Select(a => a["to"]!.GetValue<string>()).Order());
        // The refused send is logged as a warning that carries the returned error code 300.
        Assert.Contains(await h.RowsAsync("select message from bc2sql.log where environment_code = @env and type = 'Warning'"), r => ((string)r[0]!).Contains("to not-an-address failed: 300"));
    }
}
