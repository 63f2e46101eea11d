/*
 * Exercises BCConfigRepository.GetSchemaAsync without a network: an in-process HttpMessageHandler
 * answers any request whose path ends in /token with a fixed access token and passes every other
 * request to a function the test supplies. One test returns a body whose value[0].JsonResponse
 * carries the schema as a nested JSON string and checks how tables and fields come out; the other
 * returns a 400 error body and checks that the error is carried on the returned Schema rather than
 * thrown.
 */
using System.Net;
using BC;
using Microsoft.Extensions.Configuration;
using Shared.Enum;
using Shared.Model;
using Xunit;

namespace BackEnd.Tests;

public class BCConfigRepositoryTests
{
    /// <summary>Answers every request inside the test: the token endpoint and one API body.</summary>
    private sealed class AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The token check comes first, so the test's answer function only ever sees API requests;
        /// the token it returns expires in 3600 seconds.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/token")
                ? Json("{\"access_token\":\"t\",\"expires_in\":3600}")
                : answer(request));
    }

    /// <summary>
    /// Status defaults to 200; the content is plain string content with no content type set by this
    /// helper.
    /// </summary>
    private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body) };

    /// <summary>
    /// One HttpClient serves both the auth service and the repository, so a single handler answers
    /// the token request and the API request alike.
    /// </summary>
    private static BCConfigRepository Repository(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        HttpClient httpClient = new(new AnsweringHandler(answer));
        // An empty configuration: no keys are supplied to BCAuthService or BCUrlBuilder.
        IConfiguration configuration = new ConfigurationBuilder().Build();
        return new BCConfigRepository(new BCAuthService(httpClient, configuration), new BCUrlBuilder(configuration), httpClient);
    }

    /// <summary>
    /// Each call gives a new AADTenantId and DefaultCompanyId.
    /// </summary>
    private static TenantSetup Tenant() => new() { AADTenantId = "tenant-" + Guid.NewGuid(), ClientId = "c", ClientSecret = "s", EnvironmentName = "env", DefaultCompanyId = Guid.NewGuid().ToString() };

    [Fact]
    public async Task GetSchemaAsync_FlattensTablesAndFields_AndDefaultsTheVerificationSchedule()
    {
        // Three tables: 36 with no VerificationSchedule key, 18 with FullRead and the system id
        // field, and 37 with VerificationSchedule 0 and an empty field list.
        string inner = "{\"Tables\":[" +
            "{\"TableID\":36,\"TableName\":\"Sales Header\",\"FullRead\":false,\"Fields\":[{\"FieldNo\":1,\"FieldName\":\"Document Type\",\"FieldType\":\"Option\",\"PrimaryKey\":true,\"FieldLength\":0}]}," +
            "{\"TableID\":18,\"TableName\":\"Customer\",\"FullRead\":true,\"Fields\":[{\"FieldNo\":2000000000,\"FieldName\":\"$systemId\",\"FieldType\":\"Guid\",\"SystemId\":true}]}," +
            "{\"TableID\":37,\"TableName\":\"Sales Line\",\"VerificationSchedule\":0,\"Fields\":[]}]}";
        // The schema is serialized twice: the inner JSON becomes an escaped string inside the
        // value array.
        string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { value = new[] { new { JsonResponse = inner } } });

        Schema schema = await Repository(_ => Json(body)).GetSchemaAsync(Tenant());

        Assert.False(schema.ErrorInBCResponse, schema.ErrorMessageBC);
        // In table order the test expects Every5Min for table 36 and Nightly0200 for tables 18 and
        // 37, both for the missing key and for the explicit 0.
        Assert.Equal(new[] { VerificationSchedule.Every5Min, VerificationSchedule.Nightly0200, VerificationSchedule.Nightly0200 }, schema.Tables.Select(t => t.VerificationSchedule));
        Assert.True(schema.Tables[1].FullRead);
        // Two fields in all, because table 37 contributes none.
        Assert.Equal(2, schema.Fields.Count);
        FieldSchema systemId = schema.Fields.Single(f => f.TableID == 18);
        Assert.Equal(("Customer", "$systemId", true), (systemId.TableName, systemId.FieldName, systemId.SystemId));
    }

    [Fact]
    public async Task GetSchemaAsync_CarriesAnHttpErrorInsteadOfThrowing()
    {
        // The 400 body uses the error/code/message shape; the test expects the message text in
        // ErrorMessageBC and an empty table list.
        Schema schema = await Repository(_ => Json("{\"error\":{\"code\":\"BadRequest\",\"message\":\"no such page\"}}", HttpStatusCode.BadRequest)).GetSchemaAsync(Tenant());

        Assert.True(schema.ErrorInBCResponse);
        Assert.Contains("no such page", schema.ErrorMessageBC);
        Assert.Empty(schema.Tables);
    }
}
