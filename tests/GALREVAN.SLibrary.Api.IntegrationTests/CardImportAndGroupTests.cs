/*
 * Drives the reader-card Excel import and reader-card groups over HTTP against one ApiFactory host
 * shared by both tests. The first test fills the downloaded template, validates it and reads the
 * invalid rows and error workbook. It then confirms once and checks isolation by application and
 * refusal of a non-xlsx file. The second test adds and removes group members and checks that
 * member counts follow card deletion, then deletes the group.
 */
using ClosedXML.Excel;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>The Excel import of reader cards and reader-card groups.</summary>
public class CardImportAndGroupTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/user-cards/excel-import";

    [Fact]
    public async Task A_filled_template_is_checked_and_its_good_rows_confirmed_once()
    {
        // Client() signs a token for a new user but the factory's single ApplicationId, so both
        // tests share one application's data. The keyword filters "X-" and "10A" keep their
        // queries apart.
        var client = factory.Client();
        using var workbook = new XLWorkbook(new MemoryStream(await client.GetByteArrayAsync("/v1/user-cards/import-template")));
        var sheet = workbook.Worksheet(1);
        // Row three repeats code X-1 and has day 32, month 13, so it is the only row expected to
        // fail. Its reported message is InvalidDate.
        object[][] rows = [["X-1", "Phạm Minh", "01/02/2000", "", "", ""], ["X-2", "Hoàng Lan", "", "", "", "2027-12-31"], ["X-1", "Trùng", "32/13/2000", "", "", ""]];
        // Data starts at sheet row 2, below the template's header, in columns 1 to 6.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < 6; c++)
                sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        var file = new MemoryStream();
        workbook.SaveAs(file);
        // The library id is sent as a form field and later expected on the confirmed cards.
        var library = Guid.NewGuid();

        var batch = await client.PostAsync($"{Url}/validate", Http.Upload("cards.xlsx", file.ToArray(), ("libraryId", library.ToString()))).Data();
        // Total, valid and invalid are compared as one tuple: 3 rows, 2 valid, 1 invalid.
        Assert.Equal((3, 2, 1), ((int)batch["total"], (int)batch["valid"], (int)batch["invalid"]));
        var invalid = await client.GetAsync($"{Url}/{batch["id"]}/rows?status=invalid").Data();
        Assert.Equal("InvalidDate", (string)invalid["content"][0]["message"]);
        // The error workbook carries the message in column 7, after the six data columns, on row
        // 2, since only one row failed.
        using (var errors = new XLWorkbook(new MemoryStream(await client.GetByteArrayAsync($"{Url}/{batch["id"]}/errors"))))
            Assert.Equal("InvalidDate", errors.Worksheet(1).Cell(2, 7).GetString());

        await client.PostAsync($"{Url}/{batch["id"]}/confirm", null).Data();
        // A second confirm of the same batch is refused with a 400, so confirming is not
        // repeatable.
        Assert.Equal("ImportAlreadyConfirmed", await client.PostAsync($"{Url}/{batch["id"]}/confirm", null).Refusal());
        var cards = await client.Post("/v1/user-cards/filter", new { keyword = "X-" }).Data();
        // Only the two valid rows became cards.
        Assert.Equal(2, (int)cards["totalRecords"]);
        Assert.Equal(library.ToString(), (string)cards["content"][0]["libraryId"]);
        // A client whose X-Application-Id header names another application cannot see the batch.
        Assert.Equal("ImportBatchNotFound", await factory.Client().InNewApplication().GetAsync($"{Url}/{batch["id"]}").Refusal());
        // The file named cards.csv, one byte long, is refused with a 400.
        Assert.StartsWith("Chọn file .xlsx", await client.PostAsync($"{Url}/validate", Http.Upload("cards.csv", [1], ("libraryId", library.ToString()))).Refusal());
    }

    [Fact]
    public async Task A_group_gains_and_loses_readers_once_each()
    {
        var client = factory.Client();
        var first = (string)(await client.Post("/v1/user-cards", new { code = "G-1", fullName = "A" }).Data())["id"];
        var second = (string)(await client.Post("/v1/user-cards", new { code = "G-2", fullName = "B" }).Data())["id"];
        var group = (string)(await client.Post("/v1/user-card-groups", new { name = "Lớp 10A", description = "Học sinh" }).Data())["id"];
        var members = $"/v1/user-card-groups/{group}/members";

        await client.Post(members, new { userCardIds = new[] { first, second } }).Data();
        // Adding the first card again leaves memberCount at 2, so re-adding a member makes no
        // duplicate.
        Assert.Equal(2, (int)(await client.Post(members, new { userCardIds = new[] { first } }).Data())["memberCount"]);
        Assert.Equal("UserCardNotFound", await client.Post(members, new { userCardIds = new[] { Guid.NewGuid() } }).Refusal());
        var left = await client.Post($"{members}/remove", new { userCardIds = new[] { first } }).Data();
        // Single() also asserts that exactly one member is left.
        Assert.Equal(second, (string)left["members"].AsArray().Single()["id"]);
        Assert.Equal(1, (int)(await client.GetAsync("/v1/user-card-groups?keyword=10A").Data())["content"][0]["memberCount"]);
        // Deleting a card removes it from its group, so memberCount goes from 1 to 0.
        await client.Delete("/v1/user-cards", new[] { second }).Data();
        Assert.Equal(0, (int)(await client.GetAsync("/v1/user-card-groups?keyword=10A").Data())["content"][0]["memberCount"]);

        await client.Post("/v1/user-card-groups/delete", new { ids = new[] { group } }).Data();
        // The count is over all groups of the application, and it is 0 only because the other test
        // creates no groups.
        Assert.Equal(0, (int)(await client.GetAsync("/v1/user-card-groups").Data())["totalRecords"]);
    }
}
