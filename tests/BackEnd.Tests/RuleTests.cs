/*
 * Tests single rules that the sync jobs depend on: building Business Central URLs for SaaS and
 * on-premises tenants, comparing app versions, refusing an unknown database provider, and several
 * error paths. The harness-based tests run a full start-and-cycle first, then call heart-beat
 * checks directly or read the stored error log and tables.
 */
using BC;
using BC.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Shared.Model;
using Shared.SQL.Interface;
using WorkerService;
using WorkerService.Interface;
using Xunit;

namespace BackEnd.Tests;

/// <summary>
/// The rules, branches and error paths the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void BCUrlBuilder_PutsTheOnPremBaseUrlWhereSaaSHasTenantAndEnvironment()
    {
        // The ApiUrl setting replaces the default host; port 9 on loopback is never contacted
        // here.
        IBCUrlBuilder builder = new BCUrlBuilder(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["BusinessCentral:ApiUrl"] = "http://127.0.0.1:9/bc/v2.0/" }).Build());
        TenantSetup saas = new() { AADTenantId = "tenant", EnvironmentName = "Production", DefaultCompanyId = "c1" };
        TenantSetup onPrem = new() { IsOnPrem = true, BCBaseUrl = "https://bc.example/BC/", DefaultCompanyId = "c1" };

        // For SaaS the tenant id and environment name follow the base URL, and the company id
        // becomes the query string.
        Assert.Equal("http://127.0.0.1:9/bc/v2.0/tenant/Production/api/bc2sql/bc2sql/v5.0/bc2SQLDataEndpoints?company=c1", builder.GetBCAPIGetUrl(saas, "bc2SQLDataEndpoints", "v5.0").ToString());
        // On-premises, BCBaseUrl takes the place of the whole host, tenant and environment prefix.
        Assert.Equal("https://bc.example/BC/api/bc2sql/bc2sql/v5.0/bc2SQLDataEndpoints?company=c1", builder.GetBCAPIGetUrl(onPrem, "bc2SQLDataEndpoints", "v5.0").ToString());
        // The patch URL fixes the API version at v1.0 and addresses the entity with an empty key
        // ('').
        Assert.Equal("https://bc.example/BC/api/bc2sql/bc2sql/v1.0/bc2SQLSetupEndpoints('')?company=c1", builder.GetBCAPIPatchUrl(onPrem, "bc2SQLSetupEndpoints").ToString());
        Assert.Equal("https://bc.example/BC/api/v2.0/companies", builder.GetStandardCompaniesUrl(onPrem).ToString());
        // Without the setting the real host stays.
        Assert.StartsWith("https://api.businesscentral.dynamics.com/v2.0/tenant/Production/", new BCUrlBuilder(new ConfigurationBuilder().Build()).GetStandardCompaniesUrl(saas).ToString());
    }

    [Fact]
    public void IsAppCompatible_ComparesMajorVersions_AndRefusesWhatDoesNotParse()
    {
        // All six dependencies are null, so IsAppCompatible must not touch any of them for these
        // inputs.
        IHeartBeatService heartBeat = new HeartBeatService(null!, null!, null!, null!, null!, null!);

        // Only major versions are compared: 0 against 0 passes even though the minor part is
        // lower.
        Assert.True(heartBeat.IsAppCompatible(new Setup { AppVersion = "0.0.70.0" }, "0.1.0.0"));
        Assert.True(heartBeat.IsAppCompatible(new Setup { AppVersion = "3.0.0.0" }, "2.5.0.0"));
        Assert.False(heartBeat.IsAppCompatible(new Setup { AppVersion = "1.9.0.0" }, "2.0.0.0"));
        // An empty version that cannot be parsed is refused, not treated as zero.
        Assert.False(heartBeat.IsAppCompatible(new Setup { AppVersion = "" }, "0.1.0.0"));
    }

    [Fact]
    public void AddServices_RefusesAnUnknownProvider()
    {
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DbOptions:Provider"] = "Oracle" }).Build();

        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.AddServices(new ServiceCollection(), configuration));
        // The error message names the rejected provider in quotes.
        Assert.Contains("'Oracle'", error.Message);
    }

    [Fact]
    public async Task AFailedRemotePost_LeavesTheLocalLogIntact()
    {
        // Port 1 refuses connections, so every post to the remote log fails.
        await using Harness h = await Harness.CreateAsync(settings: new() { ["RemoteLogUrl"] = "http://127.0.0.1:1/remote-log" });
        // A data read is made to fail at the end of the first Customer page, which produces an
        // error to log.
        h.Edit(d => d.FailDataPageAt = h.FirstCustomerPageEnd());

        await h.StartAndCycleAsync();

        // The error still reaches the local log even though sending it to the remote log failed.
        Assert.Contains(await h.ErrorsAsync(), e => e.StartsWith("Recreate Table failed: Customer"));
    }

    [Fact]
    public async Task AChangedSchema_IsSynchronizedOnce_ThenReportsNoChange()
    {
        await using Harness h = await Harness.CreateAsync();
        // The first cycle stores the schema, so every check below compares against what was just
        // written.
        await h.StartAndCycleAsync();
        TenantSetup tenantSetup = null!;
        await h.Service<IHeartBeatService>(async s =>
        {
            tenantSetup = await s.GetTenantSetup();
            // The default company id is set before the checks that build company-scoped URLs.
            await s.SetDefaultCompanyId(tenantSetup);
            Assert.False(await s.IsBC2SQLLogEmailChanged(tenantSetup));
            Assert.False(await s.IsBC2SQLCompanyChanged(tenantSetup));
            Assert.False((await s.IsBC2SQLTableChanged(tenantSetup)).TableChanged);
            Assert.False(await s.IsBC2SQLFieldChanged(tenantSetup));
            Assert.False(await s.TablesToReCreate());
            Assert.False(await s.HasBCRecordsBeenDeleted(tenantSetup));
        });
    }

    [Fact]
    public async Task ABCErrorWhileReadingTheSchema_SkipsTheTableSync()
    {
        await using Harness h = await Harness.CreateAsync();
        await h.StartAndCycleAsync();
        await h.Service<IHeartBeatService>(async s =>
        {
            TenantSetup tenantSetup = await s.GetTenantSetup();
            // A random company id and an environment that does not exist make the schema request
            // fail.
            tenantSetup.DefaultCompanyId = Guid.NewGuid().ToString();
            tenantSetup.EnvironmentName = "Gone";
            TableStatus status = await s.IsBC2SQLTableChanged(tenantSetup);
            Assert.True(status.ErrorInBCResponse);
            // A failed response is reported as an error and not as a table change, so no sync
            // follows.
            Assert.False(status.TableChanged);
        });
        Assert.Contains(await h.ErrorsAsync(), e => e.Contains("Environment 'Gone' does not exist"));
        // The two table rows stored by the first cycle for this environment remain after the
        // failed read.
        Assert.Equal(2, (await h.RowsAsync("select 1 from bc2sql.table where environment_code = @env")).Count);
    }
}
