/*
 * Follows serial subscriptions through both API versions, which share one store. A weekly
 * subscription lays out its expected issues, and an Excel sheet built with ClosedXML imports more.
 * Issues are published singly and in bulk and then packaged. Subscriptions are then filtered and
 * deleted, and a monthly subscription checks month-end dates.
 */
using ClosedXML.Excel;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class SerialSubscriptionTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Subscriptions_lay_out_import_and_publish_issues_in_both_versions()
    {
        var client = factory.Client();
        var weekly = (string)(await client.Post("/v1/frequency-definitions", new { name = "Weekly", unit = "Week", interval = 1 }).Data())["id"];
        var created = await client.Post("/v2/serial-subscription", new
        {
            code = "TT", title = "Tuổi Trẻ", supplier = "Fahasa", frequencyDefinitionId = weekly,
            startDate = new DateTime(2026, 1, 1), endDate = new DateTime(2026, 1, 29)
        }).Data();
        var read = await client.GetAsync($"/v1/serial-subscription/{created["id"]}").Data();
        var issues = read["lineItems"].AsArray();
        // Weekly issues from the start to an end four weeks later, both ends included, give 5
        // issues; the second is due one week after the start.
        Assert.Equal(5, issues.Count);
        Assert.Equal(new DateTime(2026, 1, 8), (DateTime)issues[1]["expectedDate"]);

        using var workbook = new XLWorkbook();
        // A header row is followed by three issue rows. The dates come once as a DateTime cell and
        // twice as day/month/year text, and the last row names a code that has no subscription.
        object[][] rows = [["Mã", "Số", "Ngày"], ["TT", 6, new DateTime(2026, 2, 5)], ["TT", 7, "12/02/2026"], ["XX", 8, "19/02/2026"]];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < 3; c++)
                (workbook.Worksheets.FirstOrDefault() ?? workbook.AddWorksheet()).Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        var sheet = new MemoryStream();
        workbook.SaveAs(sheet);
        var imported = await client.PostAsync("/v2/serial-subscription/file-import/issues", Http.Upload("issues.xlsx", sheet.ToArray())).Data();
        // Two rows are taken, and the refusal is keyed by the sheet row number, 4.
        Assert.Equal((2, "SerialSubscriptionNotFound"), ((int)imported["taken"], (string)imported["refused"]["4"]));

        await client.Post("/v1/serial-subscription/issues/publish", new { id = issues[0]["id"] }).Data();
        await client.Post("/v2/serial-subscription/issues/publish", new[] { new { id = issues[1]["id"] }, new { id = issues[2]["id"] } }).Data();
        // Republishing the first issue through the v2 single-issue route is refused.
        Assert.Equal("SerialIssueAlreadyPublished", await client.Post("/v2/serial-subscription/issue/publish", new { id = issues[0]["id"] }).Refusal());
        var packaged = await client.Post("/v2/serial-subscription/packaging", new { }).Data();
        // Three issues were published, so three packages exist.
        Assert.Equal(3, (int)packaged["totalRecords"]);
        Assert.Contains(packaged["content"].AsArray(), x => (string)x["name"] == "Tuổi Trẻ - số 1");
        // The two imported issues join the five laid out, giving 7.
        Assert.Equal(7, (await client.GetAsync($"/v2/serial-subscription/{created["id"]}").Data())["lineItems"].AsArray().Count);

        var other = await client.Post("/v1/serial-subscription", new { code = "NLD", title = "Người Lao Động", frequencyDefinitionId = weekly }).Data();
        Assert.Equal(2, (int)(await client.Post("/v1/serial-subscription/filter", new { }).Data())["totalRecords"]);
        await client.Delete("/v2/serial-subscription/many", new[] { created["id"], other["id"] }).Data();
        Assert.Equal(0, (int)(await client.Post("/v2/serial-subscription/filter", new { }).Data())["totalRecords"]);

        var monthly = (string)(await client.Post("/v1/frequency-definitions", new { name = "Monthly", unit = "Month", interval = 1 }).Data())["id"];
        var months = (await client.Post("/v2/serial-subscription", new
        {
            code = "TC", title = "Tạp chí", frequencyDefinitionId = monthly, startDate = new DateTime(2026, 1, 31), endDate = new DateTime(2026, 4, 30)
        }).Data())["lineItems"].AsArray().Select(x => ((DateTime)x["expectedDate"]).Day);
        // Monthly issues starting on day 31 clamp to each month's last day, 28 in a non-leap
        // February, and go back to 31 in March instead of staying at 28.
        Assert.Equal([31, 28, 31, 30], months);
    }
}
