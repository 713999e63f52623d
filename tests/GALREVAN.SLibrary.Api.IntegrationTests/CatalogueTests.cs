/*
 * Drives the catalogue endpoints through an HTTP client from the shared ApiFactory fixture and
 * checks what the JSON responses report. One theory runs a single create, read, rename, filter,
 * list and delete sequence against two definition routes, each row supplying the route, a JSON
 * body and a replacement name. A second test walks acquisition orders through server-computed
 * totals, an update, a filtered search, single and bulk deletion, and a permission refusal.
 */
using System.Net;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>Frequency definitions, numbering patterns and book acquisition orders.</summary>
public class CatalogueTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Theory]
    [InlineData("/v1/frequency-definitions", "{\"name\":\"Weekly\",\"unit\":\"Week\",\"interval\":1}", "Monthly")]
    [InlineData("/v1/numbering-patterns", "{\"name\":\"Books\",\"prefix\":\"BK\",\"digits\":5,\"nextNumber\":1}", "Serials")]
    public async Task A_definition_is_created_read_filtered_updated_and_deleted(string url, string json, string newName)
    {
        var client = factory.Client();
        var body = System.Text.Json.Nodes.JsonNode.Parse(json);
        // The body is parsed into a mutable JsonNode so the same object can be renamed and sent
        // again by the update below.
        var id = (string)(await client.Post(url, body).Data())["id"];

        Assert.Equal((string)body["name"], (string)(await client.GetAsync($"{url}/{id}").Data())["name"]);
        body["name"] = newName;
        await client.Put($"{url}/{id}", body).Data();
        // The keyword is the first three letters of the new name, "Mon" or "Ser", and exactly one
        // record must match, so the rename has to have been stored.
        Assert.Equal(1, (int)(await client.Post($"{url}/filter", new { keyword = newName[..3] }).Data())["totalRecords"]);
        Assert.Contains((await client.GetAsync(url).Data()).AsArray(), x => (string)x["id"] == id);

        await client.DeleteAsync($"{url}/{id}").Data();
        // The two routes refuse with different codes, so only the shared NotFound suffix is
        // checked.
        Assert.EndsWith("NotFound", await client.GetAsync($"{url}/{id}").Refusal());
    }

    [Fact]
    public async Task An_acquisition_order_totals_its_lines_and_needs_permissions()
    {
        const string url = "/v1/book-acquisition-orders";
        var client = factory.Client(new()
        {
            ["permission"] = "book-acquisition-order.read,book-acquisition-order.create,book-acquisition-order.update,book-acquisition-order.delete"
        });
        var order = new
        {
            code = "PO-1", supplier = "Kim Dong", orderDate = DateTime.UtcNow, status = "draft",
            lines = new[] { new { title = "Dế Mèn", quantity = 3, unitPrice = 50000m }, new { title = "Tắt đèn", quantity = 2, unitPrice = 40000m } }
        };
        var id = (string)(await client.Post(url, order).Data())["id"];
        // The server computes the total from the lines: 3 × 50000 + 2 × 40000 = 230000.
        Assert.Equal(230000m, (decimal)(await client.GetAsync($"{url}/{id}").Data())["total"]);

        // The with expression copies the anonymous order, changes its status and keeps only the
        // first line, so the total drops to 3 × 50000 = 150000.
        var updated = await client.Put($"{url}/{id}", order with { status = "ordered", lines = order.lines[..1] }).Data();
        Assert.Equal(150000m, (decimal)updated["total"]);
        Assert.Equal(1, (int)(await client.GetAsync($"{url}?status=ordered&keyword=kim").Data())["totalRecords"]);

        var second = (string)(await client.Post(url, order).Data())["id"];
        await client.DeleteAsync($"{url}/{id}").Data();
        await client.Post($"{url}/delete-many", new[] { second }).Data();
        Assert.Equal(0, (int)(await client.GetAsync(url).Data())["totalRecords"]);

        var reader = factory.Client(new() { ["permission"] = "book-acquisition-order.read" });
        // A client holding only the read permission is forbidden to create.
        await reader.Post(url, order).Check(HttpStatusCode.Forbidden);
    }
}
