/*
 * Covers the reader-card endpoints against a Kestrel-hosted API in three scenarios. The first
 * creates cards and checks duplicates, filtering, updates, PDF and Excel exports, and deletion.
 * The second pays several readers' debts in one call and checks that an underfunded deposit
 * payment leaves nothing paid. The third uploads a zip of photos, waits for background processing,
 * and reads the per-file details and the Excel report. Exported PDFs are checked only by page
 * count, and workbooks by single cells.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using PdfSharpCore.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class UserCardTests(KestrelApiFactory factory) : IClassFixture<KestrelApiFactory>
{
    private const string Url = "/v1/user-cards";

    /// <summary>
    /// Opens the PDF bytes in import mode only to read the page count, which is how every export
    /// below is checked.
    /// </summary>
    private static int Pages(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).PageCount;

    [Fact]
    public async Task Cards_are_saved_filtered_read_updated_deleted_and_printed()
    {
        var client = factory.Client();
        // Codes 1001 to 1003 are both the card codes and the bounds of the range export further
        // down.
        foreach (var (code, name) in new[] { ("1001", "Nguyễn Văn An"), ("1002", "Trần Thị Bình"), ("1003", "Lê Văn Cường") })
            await client.Post(Url, new { code, fullName = name, expiryDate = DateTime.UtcNow.AddYears(1) }).Data();
        // Reusing code 1001 is refused even though the other fields differ.
        Assert.Equal("UserCardCodeTaken", await client.Post(Url, new { code = "1001", fullName = "Khác" }).Refusal());

        var card = (await client.Post($"{Url}/filter", new { keyword = "Bình" }).Data())["content"][0];
        // The update repeats the code and name and changes only the status to Locked.
        await client.Put($"{Url}/{card["id"]}", new { code = "1002", fullName = "Trần Thị Bình", status = "Locked" }).Data();
        Assert.Equal("Locked", (string)(await client.GetAsync($"{Url}/{card["id"]}").Data())["status"]);

        // The export expects one page per card: one card gives 1 page, the range 1001..1003 gives
        // 3, and the explicit list of 1001 and 1003 gives 2.
        Assert.Equal(1, Pages(await client.GetByteArrayAsync($"{Url}/1001/export-card")));
        Assert.Equal(3, Pages(await (await client.Post($"{Url}/export-cards", new { startCode = 1001, endCode = 1003 })).Content.ReadAsByteArrayAsync()));
        Assert.Equal(2, Pages(await (await client.Post($"{Url}/export-cards", new { codes = new[] { "1001", "1003" } })).Content.ReadAsByteArrayAsync()));

        using var template = new XLWorkbook(new MemoryStream(await client.GetByteArrayAsync($"{Url}/import-template")));
        // Only header cell A1 of the first sheet is compared with a fixed text.
        Assert.Equal("Mã thẻ", template.Worksheet(1).Cell(1, 1).GetString());

        // Delete takes an array of ids in the body; once deleted, reading the same id returns the
        // not-found refusal.
        await client.Delete(Url, new[] { card["id"] }).Data();
        Assert.Equal("UserCardNotFound", await client.GetAsync($"{Url}/{card["id"]}").Refusal());
    }

    [Fact]
    public async Task Debts_of_several_readers_are_paid_in_one_call()
    {
        var client = factory.Client();
        var cash = (string)(await client.Post("/v1/reader-finance/payment-types", new { name = "Cash", code = "CASH" }).Data())["id"];
        var readers = new List<Guid>();
        foreach (var code in new[] { "D-1", "D-2" })
        {
            // Each reader gets a 15000 fine and a 5000 fee, so a full payment of each debt is
            // 20000.
            var reader = (Guid)(await client.Post(Url, new { code, fullName = code }).Data())["id"];
            await client.Post("/v1/reader-finance/invoices", new { readerId = reader, kind = "fine", amount = 15000m }).Data();
            await client.Post("/v1/reader-finance/invoices", new { readerId = reader, kind = "fee", amount = 5000m }).Data();
            readers.Add(reader);
        }
        // The batch response holds one entry per card, each expected to report 20000 paid, after
        // which the second reader owes 0.
        var paid = (await client.Post($"{Url}/batch-pay-debt", new { userCardIds = readers, paymentTypeId = cash }).Data()).AsArray();
        Assert.All(paid, x => Assert.Equal(20000m, (decimal)x["paid"]));
        Assert.Equal(0m, (decimal)(await client.GetAsync($"/v1/readers/{readers[1]}/financial-summary").Data())["totalDue"]);

        var saver = (Guid)(await client.Post(Url, new { code = "4002", fullName = "Ký quỹ" }).Data())["id"];
        await client.Post($"/v1/reader-finance/deposits/{saver}/top-up", new { amount = 50000m }).Data();
        // The fines total 70000 against a 50000 deposit, so paying from the deposit is refused as
        // a whole. totalPaid stays 0, so the 40000 fine is not paid on its own either.
        foreach (var amount in new[] { 40000m, 30000m })
            await client.Post("/v1/reader-finance/invoices", new { readerId = saver, kind = "fine", amount }).Data();
        Assert.Equal("DepositInsufficient", await client.Post($"{Url}/batch-pay-debt", new { userCardIds = new[] { saver }, useDeposit = true }).Refusal());
        Assert.Equal(0m, (decimal)(await client.GetAsync($"/v1/readers/{saver}/financial-summary").Data())["totalPaid"]);
    }

    [Fact]
    public async Task A_photo_archive_is_validated_processed_and_reported()
    {
        var client = factory.Client();
        var card = (string)(await client.Post(Url, new { code = "P-77", fullName = "Ảnh" }).Data())["id"];
        var png = new MemoryStream();
        // A blank 6x8 PNG is enough for a valid image; the same bytes are written to both archive
        // entries.
        await new Image<Rgba32>(6, 8).SaveAsPngAsync(png);
        var zip = new MemoryStream();
        // leaveOpen is true so the zip stream can still be read after disposing the archive writes
        // its central directory. P-77 sits inside a folder and still matches its card; P-99 has no
        // card.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "anh/P-77.png", "P-99.png" })
                await using (var entry = archive.CreateEntry(name).Open())
                    await entry.WriteAsync(png.ToArray());

        var batch = await client.PostAsync($"{Url}/photo-import/validate", Http.Upload("photos.zip", zip.ToArray())).Data();
        // Two images, one matched (P-77) and one unmatched (P-99).
        Assert.Equal((2, 1, 1), ((int)batch["totalImages"], (int)batch["matched"], (int)batch["unmatched"]));
        // Processing runs after validation returns, so the test polls the batch until its status
        // is Done before checking the card's photo.
        await CopyTests.Poll(() => client.GetAsync($"{Url}/photo-import/{batch["id"]}").Data(), b => (string)b["status"] == "Done");
        Assert.NotNull((string)(await client.GetAsync($"{Url}/{card}").Data())["photoPath"]);
        Assert.Equal(1, Pages(await client.GetByteArrayAsync($"{Url}/P-77/export-card")));
        // The second detail row is the unmatched P-99, which carries the not-found reason.
        Assert.Equal("UserCardNotFound", (string)(await client.GetAsync($"{Url}/photo-import/{batch["id"]}/details").Data())[1]["reason"]);

        using var report = new XLWorkbook(new MemoryStream(await client.GetByteArrayAsync($"{Url}/photo-import/{batch["id"]}/result-report")));
        // Cell C2 is the status cell of the first data row in the result report.
        Assert.Equal("Đã nhập", report.Worksheet(1).Cell(2, 3).GetString());
        Assert.StartsWith("Tệp tải lên", await client.PostAsync($"{Url}/photo-import/validate", Http.Upload("photos.txt", [1, 2])).Refusal());
        // A 35 MiB (35 << 20 bytes) archive of zeros is expected to be accepted rather than
        // refused.
        await client.PostAsync($"{Url}/photo-import/validate", Http.Upload("large.zip", new byte[35 << 20])).Data();
    }
}
