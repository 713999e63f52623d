/*
 * Drives one inter-library transfer end to end over HTTP, through eligibility, dispatch, partial
 * and full receipt, and return. Four copies are created in a home library and one of them is lent
 * out, so the dispatch endpoint must reject it. The remaining three copies are sent to a branch
 * and received in two steps using both receive endpoints. One copy is then sent back home through
 * the return-order endpoints.
 */
namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class TransferTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/inter-library-transfer";

    [Fact]
    public async Task Copies_travel_to_another_library_and_back_home()
    {
        var client = factory.Client();
        var (home, branch) = (Guid.NewGuid(), Guid.NewGuid());
        var record = await client.Record("Đất rừng phương Nam");
        var ids = new List<string>();
        foreach (var code in new[] { "T-1", "T-2", "T-3", "T-4" })
            ids.Add((string)(await client.Post("/v1/variants", new { code, nodeId = record, libraryId = home }).Data())["id"]);
        // Lending T-4 takes it out of the transfer pool, so the eligible count below is 3 and
        // dispatching all four ids is refused.
        await client.Post("/v1/library-order/process/line-items", new { command = "borrow", customerId = "r", variantCodes = new[] { "T-4" }, circulationPolicyId = await client.Policy() }).Data();

        Assert.Equal(3, (int)(await client.Post($"{Url}/eligible-variants", new { libraryId = home }).Data())["totalRecords"]);
        Assert.Equal("VariantNotEligible", await client.Post($"{Url}/dispatch", new { sourceLibraryId = home, destinationLibraryId = branch, variantIds = ids }).Refusal());
        // ids[..3] is T-1 to T-3, the three copies still on the shelf; the returned order id is
        // used by every receive call that follows.
        var order = (string)(await client.Post($"{Url}/dispatch", new { sourceLibraryId = home, destinationLibraryId = branch, variantIds = ids[..3] }).Data())["id"];
        Assert.Equal("InTransit", (string)(await client.GetAsync("/v1/stock-quant/by-lot/T-1").Data())["status"]);

        // Receiving only T-1 out of three leaves the order PartlyReceived; receive-v2 identifies
        // copies by code instead of id and completes it.
        Assert.Equal("PartlyReceived", (string)(await client.Post($"{Url}/receive", new { transferOrderId = order, variantIds = ids[..1] }).Data())["status"]);
        Assert.Equal("Received", (string)(await client.Post($"{Url}/receive-v2", new { transferOrderId = order, variantCodes = new[] { "T-2", "T-3" } }).Data())["status"]);
        // A copy already received and a copy never dispatched (T-4) are refused with different
        // codes.
        Assert.Equal("VariantAlreadyReceived", await client.Post($"{Url}/receive-v2", new { transferOrderId = order, variantCodes = new[] { "T-2" } }).Refusal());
        Assert.Equal("VariantNotInOrder", await client.Post($"{Url}/receive-v2", new { transferOrderId = order, variantCodes = new[] { "T-4" } }).Refusal());
        Assert.Equal(branch.ToString(), (string)(await client.GetAsync("/v1/stock-quant/by-lot/T-3").Data())["libraryId"]);
        Assert.Equal(1, (int)(await client.Post($"{Url}/orders", new { libraryId = branch, status = "Received" }).Data())["totalRecords"]);

        var back = (string)(await client.Post($"{Url}/dispatch", new { sourceLibraryId = branch, destinationLibraryId = home, variantIds = ids[..1] }).Data())["id"];
        // The return-order list is posted with an empty JSON body, and its first entry must be the
        // return dispatch just made.
        Assert.Equal(back, (string)(await client.PostAsync($"{Url}/return-orders", new StringContent("", null, "application/json")).Data())["content"][0]["id"]);
        await client.Post($"{Url}/return-orders/receive", new { transferOrderId = back, variantIds = ids[..1] }).Data();
        var stock = await client.GetAsync("/v1/stock-quant/by-lot/T-1").Data();
        // After the return receipt, T-1 is back in the home library with a quantity of 1.
        Assert.Equal((home.ToString(), 1), ((string)stock["libraryId"], (int)stock["quantity"]));
    }
}
