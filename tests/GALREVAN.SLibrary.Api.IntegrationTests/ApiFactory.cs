using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business.Authentication;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

// Hangfire's static job client serves one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>The program on a fresh SQLite file of its own; clients carry tokens of the sign-in stand-in.</summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public Guid ApplicationId { get; } = Guid.NewGuid();

    protected virtual Dictionary<string, string> Settings => [];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var database = Path.Combine(Path.GetTempPath(), $"slibrary-test-{Guid.NewGuid():N}.db");
        builder.UseSetting("ConnectionStrings:SLibrary", $"Data Source={database}");
        builder.UseSetting("FileSettings:StoragePath", Path.Combine(Path.GetTempPath(), $"slibrary-files-{Guid.NewGuid():N}"));
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
    }

    /// <summary>A client whose token has a fresh sid unless the claims say otherwise.</summary>
    public HttpClient Client(Dictionary<string, string> claims = null)
    {
        var user = new RequestUser { ApplicationId = ApplicationId, UserId = Guid.NewGuid(), UserName = "tester" };
        claims ??= new() { ["sid"] = Guid.NewGuid().ToString() };
        var token = Services.GetRequiredService<IAuthenticationResponseService>()
            .BuildTokenModel(ApplicationId, user, false, claims).Result.Token;
        return WithToken(token);
    }

    public HttpClient WithToken(string token)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }
}

/// <summary>The program behind Kestrel on a free loopback port, so the server's request limits hold.</summary>
public class KestrelApiFactory : ApiFactory
{
    public KestrelApiFactory() => UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
}

public static class Http
{
    /// <summary>The response's "data" after checking its status (the body shows when it differs).</summary>
    public static async Task<JsonNode> Data(this Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await (await call.Check(expected)).Content.ReadAsStringAsync();
        return JsonNode.Parse(body)?["data"];
    }

    /// <summary>The "message" of a refused call.</summary>
    public static async Task<string> Refusal(this Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.BadRequest)
    {
        var body = await (await call.Check(expected)).Content.ReadAsStringAsync();
        return (string)JsonNode.Parse(body)?["message"];
    }

    public static async Task<HttpResponseMessage> Check(this Task<HttpResponseMessage> call, HttpStatusCode expected)
    {
        var response = await call;
        if (response.StatusCode != expected)
            Assert.Fail($"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {response.StatusCode} " +
                        await response.Content.ReadAsStringAsync());
        return response;
    }

    /// <summary>The client, its calls made for an application of their own (X-Application-Id).</summary>
    public static HttpClient InNewApplication(this HttpClient client)
    {
        client.DefaultRequestHeaders.Add("X-Application-Id", Guid.NewGuid().ToString());
        return client;
    }

    /// <summary>Catalogues a record and answers its id.</summary>
    public static async Task<Guid> Record(this HttpClient client, string title, string author = "Nam Cao") =>
        (Guid)(await client.Post("/v1/filenet-records", new { title, author }).Data())["id"];

    /// <summary>Makes copies on the shelf of a new record and answers their codes.</summary>
    public static async Task<string[]> Copies(this HttpClient client, params string[] codes)
    {
        var record = await client.Record($"Record of {codes[0]}");
        foreach (var code in codes)
            await client.Post("/v1/variants", new { code, nodeId = record, price = 100000m }).Data();
        return codes;
    }

    public static async Task<Guid> Policy(this HttpClient client, int loanDays = 14, int maxRenewals = 2) =>
        (Guid)(await client.Post("/v1/circulation-policies", new { name = "Policy", loanDays, maxRenewals, renewalDays = 3 }).Data())["id"];

    /// <summary>A form with the file and any other fields.</summary>
    public static MultipartFormDataContent Upload(string name, byte[] bytes, params (string Field, string Value)[] fields)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
        foreach (var (field, value) in fields) form.Add(new StringContent(value), field);
        return form;
    }

    public static Task<HttpResponseMessage> Post(this HttpClient client, string url, object body) => client.PostAsJsonAsync(url, body);
    public static Task<HttpResponseMessage> Put(this HttpClient client, string url, object body) => client.PutAsJsonAsync(url, body);

    public static Task<HttpResponseMessage> Delete(this HttpClient client, string url, object body) =>
        client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url) { Content = JsonContent.Create(body) });
}
