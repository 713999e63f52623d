using System.Globalization;
using ClosedXML.Excel;
using GALREVAN.SLibrary.Business.CardTemplate;
using GALREVAN.SLibrary.Business.CardTemplate.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using S_ERP.SLibrary.Models;

namespace S_ERP.SLibrary.Models
{
    /// <summary>The cards to print: these codes, or else the numeric codes from startCode to endCode.</summary>
    public class ReaderCardQueryModel
    {
        public List<string> codes { get; set; }
        public long? startCode { get; set; }
        public long? endCode { get; set; }
    }
}

namespace GALREVAN.SLibrary.ExportImport.Business
{
    public static class ExcelSheet
    {
        public static MemoryStream Write(IEnumerable<string> header, IEnumerable<IEnumerable<object>> rows)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Sheet1");
            foreach (var (cells, row) in rows.Prepend(header).Select((cells, index) => (cells, index + 1)))
                foreach (var (value, column) in cells.Select((value, index) => (value, index + 1)))
                    sheet.Cell(row, column).Value = XLCellValue.FromObject(value);
            var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream;
        }

        /// <summary>The rows after the header of an uploaded .xlsx's first sheet; what is no workbook is refused.</summary>
        public static List<T> Read<T>(Stream content, Func<IXLRow, T> read)
        {
            XLWorkbook workbook;
            try { workbook = new XLWorkbook(content); }
            catch (Exception) { throw new ArgumentException("InvalidExcelFile"); }
            using (workbook)
                return workbook.Worksheet(1).RowsUsed().Skip(1).Select(read).ToList();
        }

        /// <summary>A date cell, or text as dd/MM/yyyy or yyyy-MM-dd (null when empty); false for anything else.</summary>
        public static bool TryDate(IXLCell cell, out DateTime? date)
        {
            date = cell.IsEmpty() ? null : cell.DataType == XLDataType.DateTime ? cell.GetDateTime()
                : DateTime.TryParseExact(cell.GetString().Trim(), ["dd/MM/yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed) ? parsed : null;
            return date != null || cell.IsEmpty();
        }
    }
}

namespace GALREVAN.SLibrary.ExportImport.Business.UserCard
{
    public interface IUserCardExportService
    {
        Task<MemoryStream> ExportImportTemplateAsync(Guid applicationId);
        Task<MemoryStream> ExportCardAsync(Guid applicationId, string code);
        Task<MemoryStream> ExportCardsAsync(Guid applicationId, ReaderCardQueryModel model);
    }

    /// <summary>The import template, and reader cards printed as PDF with the published card template.</summary>
    public class UserCardExportService(SLibraryDbContext db, ICardTemplateService templates) : IUserCardExportService
    {
        /// <summary>The columns the Excel import of cards reads, in order.</summary>
        public static readonly string[] TemplateColumns = ["Mã thẻ", "Họ và tên", "Ngày sinh", "Email", "Số điện thoại", "Ngày hết hạn"];

        /// <summary>Vietnamese marks need the font's Unicode encoding.</summary>
        private static readonly XPdfFontOptions Unicode = new(PdfFontEncoding.Unicode);

        /// <summary>
        /// The embedded font subset loses letters with two marks (ố, ễ), so text is drawn as base letters
        /// followed by their combining marks.
        /// </summary>
        private static string Decomposed(string text) => text.Normalize(System.Text.NormalizationForm.FormD);

        public Task<MemoryStream> ExportImportTemplateAsync(Guid applicationId) => Task.FromResult(ExcelSheet.Write(TemplateColumns, []));

        public async Task<MemoryStream> ExportCardAsync(Guid applicationId, string code) =>
            await PrintAsync(applicationId, await db.Rows<UserCardEntity>(applicationId).Where(x => x.Code == code).ToListAsync());

        public async Task<MemoryStream> ExportCardsAsync(Guid applicationId, ReaderCardQueryModel model)
        {
            var cards = await db.Rows<UserCardEntity>(applicationId).OrderBy(x => x.Code).ToListAsync();
            return await PrintAsync(applicationId, model.codes?.Count > 0
                ? cards.Where(x => model.codes.Contains(x.Code)).ToList()
                : cards.Where(x => long.TryParse(x.Code, out var number) && number >= model.startCode && number <= model.endCode).ToList());
        }

        /// <summary>A page the size of a card for each reader: title, code, name, expiry and photo.</summary>
        private async Task<MemoryStream> PrintAsync(Guid applicationId, List<UserCardEntity> cards)
        {
            if (cards.Count == 0) throw new ArgumentException("UserCardNotFound");
            var title = (await templates.ListAsync(applicationId)).FirstOrDefault(x => x.Status == CardTemplateStatus.Published)?.Title
                        ?? "THẺ BẠN ĐỌC";
            using var document = new PdfDocument();
            foreach (var card in cards)
            {
                var page = document.AddPage();
                page.Width = XUnit.FromMillimeter(86);
                page.Height = XUnit.FromMillimeter(54);
                using var graphics = XGraphics.FromPdfPage(page);
                graphics.DrawString(Decomposed(title), new XFont("DejaVu Sans", 11, XFontStyle.Bold, Unicode), XBrushes.DarkBlue,
                    new XRect(0, 10, page.Width.Point, 20), XStringFormats.TopCenter);
                var font = new XFont("DejaVu Sans", 8, XFontStyle.Regular, Unicode);
                string[] lines = [$"Số thẻ: {card.Code}", $"Họ tên: {card.FullName}", $"Hết hạn: {card.ExpiryDate:dd/MM/yyyy}"];
                for (var i = 0; i < lines.Length; i++)
                    graphics.DrawString(Decomposed(lines[i]), font, XBrushes.Black, 80, 60 + i * 16);
                if (File.Exists(card.PhotoPath))
                    graphics.DrawImage(XImage.FromFile(card.PhotoPath), 12, 40, 58, 76);
            }
            var stream = new MemoryStream();
            document.Save(stream, false);
            return stream;
        }
    }
}
