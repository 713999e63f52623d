/*
 * Exercises copies, which the API calls variants, end to end: created for a record, looked up by
 * code, filtered, reflected in per-lot stock and deleted. One test seeds a serial-issue node
 * directly through the app's DbContext. Another starts an asynchronous batch job and waits on it
 * with Poll, which keeps reading the job until a final status appears.
 */
using GALREVAN.FileManagementService.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>Copies (variants), copy batches and stock by lot.</summary>
public class CopyTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/variants";

    [Fact]
    public async Task Copies_are_created_found_filtered_and_deleted()
    {
        var client = factory.Client();
        var record = await client.Record("Nhật ký trong tù");
        var library = Guid.NewGuid();
        var copy = await client.Post(Url, new { code = "BC-001", nodeId = record, libraryId = library, price = 80000m }).Data();
        await client.Post(Url, new { code = "BC-002", nodeId = record, libraryId = library }).Data();
        // Reusing a code is refused even with a valid node, and a fresh code that points at an
        // unknown node is refused with a different code.
        Assert.Equal("VariantCodeTaken", await client.Post(Url, new { code = "BC-001", nodeId = record }).Refusal());
        Assert.Equal("FilenetRecordNotFound", await client.Post(Url, new { code = "BC-003", nodeId = Guid.NewGuid() }).Refusal());

        Assert.Equal("Nhật ký trong tù", (string)(await client.GetAsync($"{Url}/code?code=BC-001").Data())["title"]);
        // Both new copies count as on shelf, the status given in the filter.
        Assert.Equal(2, (int)(await client.Post($"{Url}/filter", new { nodeId = record, status = "OnShelf" }).Data())["totalRecords"]);

        // The stock lot id is the copy code; one copy gives quantity 1 in the library it was
        // created for.
        var stock = await client.GetAsync("/v1/stock-quant/by-lot?lotId=BC-001").Data();
        Assert.Equal(1, (int)stock["quantity"]);
        Assert.Equal(library.ToString(), (string)stock["libraryId"]);

        await client.Delete(Url, new[] { (string)copy["id"] }).Data();
        Assert.Equal("VariantNotFound", await client.GetAsync($"{Url}/{copy["id"]}").Refusal());
        // The query-string and path forms of the lot lookup are both used; after deletion the copy
        // and its stock refuse with the same code.
        Assert.Equal("VariantNotFound", await client.GetAsync("/v1/stock-quant/by-lot/BC-001").Refusal());
    }

    [Fact]
    public async Task A_serial_issue_node_gets_a_copy()
    {
        var issue = new NodeEntity { Id = Guid.NewGuid(), ApplicationId = factory.ApplicationId, Name = "Tuổi Trẻ số 5", Type = "serial-issue" };
        // The node is saved in its own service scope, disposed before any request, so the API has
        // to read it back from the store.
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DbContext>();
            db.Add(issue);
            await db.SaveChangesAsync();
        }
        var client = factory.Client();
        var copy = await client.Post($"{Url}/serial-issues", new { code = "TT-5", nodeId = issue.Id }).Data();
        Assert.Equal("Tuổi Trẻ số 5", (string)copy["title"]);
        Assert.Equal("SerialIssueNotFound", await client.Post($"{Url}/serial-issues", new { code = "TT-6", nodeId = Guid.NewGuid() }).Refusal());
    }

    [Fact]
    public async Task A_batch_job_makes_copies_numbered_by_the_pattern()
    {
        var client = factory.Client();
        var record = await client.Record("Tắt đèn");
        var pattern = (string)(await client.Post("/v1/numbering-patterns", new { name = "Kho", prefix = "KHO", digits = 3, nextNumber = 7 }).Data())["id"];
        // A KHO prefix with three digits starting at 7 should give KHO007, KHO008 and KHO009 for a
        // quantity of 3.
        var batch = (string)(await client.Post($"{Url}/batch", new { nodeId = record, quantity = 3, numberingPatternId = pattern, price = 1000m }).Data())["id"];

        // The batch runs in the background, so the job is polled until it ends as Done or Failed.
        var done = await Poll(() => client.GetAsync($"{Url}/batch/{batch}").Data(), b => (string)b["status"] is "Done" or "Failed");
        Assert.Equal(("Done", 3), ((string)done["status"], (int)done["created"]));
        var codes = (await client.Post($"{Url}/filter", new { nodeId = record }).Data())["content"].AsArray().Select(x => (string)x["code"]);
        Assert.Equal(["KHO007", "KHO008", "KHO009"], codes);
    }

    /// <summary>
    /// Calls read up to 100 times and returns the first value that done accepts. The 100 ms delay
    /// sits in the loop increment, so it runs only after a miss, giving roughly ten seconds before
    /// the TimeoutException.
    /// </summary>
    public static async Task<T> Poll<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (await read() is var value && done(value)) return value;
        throw new TimeoutException("The background job did not finish.");
    }
}
