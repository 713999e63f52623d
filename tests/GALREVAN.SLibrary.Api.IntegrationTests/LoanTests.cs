/*
 * Runs library loans through the library-order endpoints: borrowing copies under a circulation
 * policy, renewing up to the policy limit, returning, and reading history, with stock quantities
 * checked along the way. Policy and Copies set up the policy and the on-shelf copies. Commands are
 * posted to a process route and chosen by their command field. A last test sweeps loans for
 * overdue status while the process's TZ variable points west of UTC.
 */
namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class LoanTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/library-order";

    [Fact]
    public async Task Copies_are_lent_renewed_to_the_limit_returned_and_kept_in_history()
    {
        var client = factory.Client();
        var policy = await client.Policy(loanDays: 14, maxRenewals: 1);
        var reader = Guid.NewGuid().ToString();
        var codes = await client.Copies("LN-1", "LN-2");

        // One line item comes back per copy code, and lending takes the copy out of stock.
        var lent = (await client.Post($"{Url}/process/line-items", new { command = "borrow", customerId = reader, variantCodes = codes, circulationPolicyId = policy }).Data()).AsArray();
        Assert.Equal(2, lent.Count);
        Assert.Equal(0, (int)(await client.GetAsync("/v1/stock-quant/by-lot/LN-1").Data())["quantity"]);
        Assert.Equal(2, (int)(await client.Post($"{Url}/line-items", new { customerId = reader }).Data())["totalRecords"]);

        var first = (string)lent[0]["id"];
        // This renewal is sent to the "lineitems" spelling of the route and the limit check below
        // to "line-items"; both are expected to work.
        var renewed = (await client.Post($"{Url}/process/lineitems", new { command = "borrow-extend", lineItemIds = new[] { first } }).Data())[0];
        // The test expects one renewal to move the due date exactly three days past the original.
        Assert.Equal(((DateTime)lent[0]["dueAt"]).AddDays(3), (DateTime)renewed["dueAt"]);
        // maxRenewals is 1, so a second renewal is refused.
        Assert.Equal("RenewalLimitReached", await client.Post($"{Url}/process/line-items", new { command = "borrow-extend", lineItemIds = new[] { first } }).Refusal());
        var info = await client.GetAsync($"{Url}/renewal-info?lineItemId={first}&circulationPolicyId={policy}").Data();
        Assert.Equal((1, 0), ((int)info["renewalCount"], (int)info["remainingRenewals"]));
        // The status route returns entries for loans that are still open: two now, none after the
        // return.
        Assert.Equal(2, (await client.Post($"{Url}/status", lent.Select(x => (string)x["id"])).Data()).AsArray().Count);

        await client.Post($"{Url}/process/line-items", new { command = "return", lineItemIds = lent.Select(x => (string)x["id"]) }).Data();
        Assert.Empty((await client.Post($"{Url}/status", lent.Select(x => (string)x["id"])).Data()).AsArray());
        // Returning puts the copy back in stock, so the quantity is 1 again.
        Assert.Equal(1, (int)(await client.GetAsync("/v1/stock-quant/by-lot/LN-1").Data())["quantity"]);
        Assert.Equal(2, (int)(await client.GetAsync($"{Url}/return-history?customerId={reader}").Data())["totalRecords"]);
        Assert.Equal("returned", (string)(await client.GetAsync($"{Url}/variant-circulation-history?barcode=LN-2").Data())["content"][0]["status"]);
        // A returned loan is no longer open, so returning it a second time is refused.
        Assert.Equal("LoanNotOpen", await client.Post($"{Url}/process/line-items", new { command = "return", lineItemIds = new[] { first } }).Refusal());
    }

    [Fact]
    public async Task A_lent_copy_and_an_unknown_command_are_refused()
    {
        var client = factory.Client();
        var policy = await client.Policy();
        var codes = await client.Copies("LN-3");
        await client.Post($"{Url}/process/line-items", new { command = "borrow", customerId = "a", variantCodes = codes, circulationPolicyId = policy }).Data();
        Assert.Equal("VariantNotOnShelf", await client.Post($"{Url}/process/line-items", new { command = "borrow", customerId = "b", variantCodes = codes, circulationPolicyId = policy }).Refusal());
        // The request also omits a policy id, yet the expected refusal names the command.
        Assert.Equal("UnknownCommand", await client.Post($"{Url}/process/line-items", new { command = "lend", customerId = "b", variantCodes = codes }).Refusal());
    }

    [Fact]
    public async Task A_late_loan_becomes_overdue()
    {
        var client = factory.Client();
        // With zero loan days the loan is already due when it is made.
        var policy = await client.Policy(loanDays: 0);
        var lent = await client.Post($"{Url}/process/line-items", new { command = "borrow", customerId = "c", variantCodes = await client.Copies("LN-4"), circulationPolicyId = policy }).Data();
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York"); // a host west of UTC
        // ClearCachedData drops the cached local zone so that TimeZoneInfo.Local is read again
        // under the new TZ value, on hosts where TZ sets it; the finally block restores both.
        TimeZoneInfo.ClearCachedData();
        try
        {
            // The PATCH with no body runs the overdue sweep and returns the items it changed.
            var changed = (await client.PatchAsync($"{Url}/lineitems", null).Data()).AsArray();
            Assert.Equal("overdue", (string)changed.Single(x => (string)x["id"] == (string)lent[0]["id"])["status"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
