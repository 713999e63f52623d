/*
 * Covers reader visits and the dashboard cache. A visit is checked in by card number, tracks the
 * on-site loans made while it is open, and is closed. After closing, the visit appears in the
 * history with a check-out time. The dashboard test shows that summary figures stay fixed until a
 * refresh is requested.
 */
namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>Reader visits and the library dashboard.</summary>
public class VisitAndDashboardTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/reader-attendances";

    [Fact]
    public async Task A_visit_is_opened_kept_with_its_on_site_loans_and_closed()
    {
        var client = factory.Client();
        var reader = (string)(await client.Post("/v1/user-cards", new { code = "V-1", fullName = "Đỗ Văn Khách" }).Data())["id"];
        await client.Post($"{Url}/check-in", new { cardNumber = "V-1" }).Data();
        // A second check-in while a visit is still open is refused.
        Assert.Equal("ReaderAlreadyCheckedIn", await client.Post($"{Url}/check-in", new { cardNumber = "V-1" }).Refusal());
        // The check-in name is the user the test client is signed in as.
        Assert.Equal("tester", (string)(await client.GetAsync($"{Url}/active-session?cardNumber=V-1").Data())["checkInByName"]);

        // An on-site borrow, unlike the plain borrow used elsewhere, passes no circulation policy
        // and is listed against the open visit.
        var loan = await client.Post("/v1/library-order/process/line-items", new { command = "borrow-onsite", customerId = reader, variantCodes = await client.Copies("V-BOOK") }).Data();
        Assert.Equal((string)loan[0]["id"], (string)(await client.GetAsync($"{Url}/unreturned-on-site-books?cardNumber=V-1").Data())[0]["id"]);
        await client.Post("/v1/library-order/process/line-items", new { command = "return", lineItemIds = new[] { loan[0]["id"] } }).Data();
        // After the return the list is empty; here it is looked up by the reader-card id instead
        // of the card number, and both keys reach the same reader.
        Assert.Empty((await client.GetAsync($"{Url}/unreturned-on-site-books?readerCardId={reader}").Data()).AsArray());

        await client.Post($"{Url}/check-out", new { cardNumber = "V-1" }).Data();
        // Once checked out there is no active visit, so the lookup returns null and a second
        // check-out is refused.
        Assert.Null(await client.GetAsync($"{Url}/active-session?cardNumber=V-1").Data());
        Assert.Equal("NoActiveVisit", await client.Post($"{Url}/check-out", new { cardNumber = "V-1" }).Refusal());
        // Only visits from the last hour are listed, so exactly the one just closed is expected.
        var list = await client.GetAsync($"{Url}?cardNumber=V-1&from={DateTime.UtcNow.AddHours(-1):O}").Data();
        Assert.Equal(1, (int)list["totalRecord"]);
        Assert.NotNull(list["data"][0]["checkOutAt"]);
    }

    [Fact]
    public async Task The_dashboard_is_kept_until_refreshed()
    {
        // Both copies form a single record; one of the two is lent, giving 1 copy on loan and 1
        // record.
        var client = factory.Client().InNewApplication();
        var codes = await client.Copies("DB-1", "DB-2");
        await client.Post("/v1/library-order/process/line-items", new { command = "borrow", customerId = "r", variantCodes = codes[..1], circulationPolicyId = await client.Policy() }).Data();
        var summary = await client.GetAsync("/v1/library-dashboard/summary").Data();
        Assert.Equal((1, 1), ((int)summary["copiesOnLoan"], (int)summary["records"]));

        // The third copy is not counted (still 2) until refresh=true rebuilds the cached summary
        // to 3.
        await client.Copies("DB-3");
        Assert.Equal(2, (int)(await client.GetAsync("/v1/library-dashboard/summary").Data())["copies"]);
        Assert.Equal(3, (int)(await client.GetAsync("/v1/library-dashboard/summary?refresh=true").Data())["copies"]);
    }
}
