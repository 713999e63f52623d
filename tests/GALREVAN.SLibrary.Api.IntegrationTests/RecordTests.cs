/*
 * Covers catalogue records and collections through the API. Records are created with the Record
 * extension, edited, found by two filter routes and deleted. A collection has its record mappings
 * added, listed and removed; the mapping route reports how many links each call changed, which is
 * how the test shows that duplicates are stored once.
 */
using System.Net;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>Catalogue records, the record search, collections and their record mappings.</summary>
public class RecordTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Records = "/v1/filenet-records";

    [Fact]
    public async Task Records_are_saved_updated_filtered_searched_and_deleted()
    {
        var client = factory.Client();
        var id = await client.Record("Số đỏ", "Vũ Trọng Phụng");
        await client.Record("Truyện Kiều", "Nguyễn Du");
        await client.Put($"{Records}/{id}", new { title = "Số đỏ (tái bản)", author = "Vũ Trọng Phụng", isbn = "978-1" }).Data();

        var page = await client.Post($"{Records}/filter", new { keyword = "tái bản" }).Data();
        Assert.Equal("978-1", (string)page["content"][0]["isbn"]);
        // The singular filter route returns a plain array, and asking for page 3 still yields the
        // only match.
        var found = await client.Post("/v1/filenet-record/filter", new { keyword = "Nguyễn", currentPage = 3 }).Data();
        Assert.Equal("Truyện Kiều", (string)found.AsArray().Single()["title"]);

        await client.Delete(Records, new[] { id }).Data();
        Assert.Equal("FilenetRecordNotFound", await client.GetAsync($"{Records}/{id}").Refusal());
    }

    [Fact]
    public async Task A_collection_holds_records_once_each()
    {
        const string url = "/v1/collections";
        var client = factory.Client();
        var id = (string)(await client.Post(url, new { code = "VH", name = "Văn học", description = "Sách văn học" }).Data())["id"];
        await client.Put($"{url}/{id}", new { name = "Văn học Việt Nam", description = "VN" }).Data();
        Assert.Equal("Văn học Việt Nam", (string)(await client.Post($"{url}/filter", new { keyword = "VH" }).Data())["content"][0]["name"]);

        var nodes = $"/v1/collection-node-mappings/{id}/nodes";
        var first = await client.Record("Chí Phèo");
        var second = await client.Record("Lão Hạc");
        // The list repeats first, yet only two links are made.
        Assert.Equal(2, (int)await client.Post(nodes, new { nodeIds = new[] { first, second, first } }).Data());
        // second is already linked, so nothing is added.
        Assert.Equal(0, (int)await client.Post(nodes, new { nodeIds = new[] { second } }).Data());
        Assert.Equal("NodeNotFound", await client.Post(nodes, new { nodeIds = new[] { Guid.NewGuid() } }).Refusal());
        // An empty list is rejected as a bad request rather than with a refusal code.
        await client.Post(nodes, new { nodeIds = Array.Empty<Guid>() }).Check(HttpStatusCode.BadRequest);
        Assert.Equal(2, (int)(await client.GetAsync(nodes).Data())["totalRecords"]);

        // The DELETE carries a body naming the nodes to unlink; one link is removed.
        Assert.Equal(1, (int)await client.Delete(nodes, new { nodeIds = new[] { first } }).Data());
        Assert.Equal(second, (Guid)(await client.GetAsync(nodes).Data())["content"].AsArray().Single()["id"]);

        await client.DeleteAsync($"{url}/{id}").Data();
        // Once the collection is gone, its mappings route refuses and the collection list is
        // empty.
        Assert.Equal("CollectionNotFound", await client.GetAsync(nodes).Refusal());
        Assert.Empty((await client.GetAsync(url).Data()).AsArray());
    }
}
