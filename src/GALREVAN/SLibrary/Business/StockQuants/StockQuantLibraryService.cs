/*
 * Reports a single catalogued copy as a stock quant: the lot id is looked up as a variant code,
 * and the variant's fields are mapped onto a StockQuantModel.
 */
using GALREVAN.SLibrary.Business.Node.Variant;
using GALREVAN.SLibrary.Business.Node.Variant.Models;

namespace GALREVAN.SLibrary.Business.StockQuants;

/// <summary>Where a lot (a copy's code) stands and how many of it are there now.</summary>
public class StockQuantModel
{
    public string LotId { get; set; }
    public Guid VariantId { get; set; }
    public Guid? LibraryId { get; set; }
    public int Quantity { get; set; }
    public VariantStatus Status { get; set; }
}

public interface IStockQuantLibraryService
{
    Task<StockQuantModel> GetByLotIdAsync(Guid applicationId, string lotId);
}

public class StockQuantLibraryService(IVariantService variants) : IStockQuantLibraryService
{
    public async Task<StockQuantModel> GetByLotIdAsync(Guid applicationId, string lotId)
    {
        var variant = await variants.FindByCodeAsync(applicationId, lotId);
        // Quantity is 1 only when the copy is OnShelf and 0 in every other status, because a lot
        // here stands for one copy.
        return new StockQuantModel
        {
            LotId = variant.Code, VariantId = variant.Id, LibraryId = variant.LibraryId, Status = variant.Status,
            Quantity = variant.Status == VariantStatus.OnShelf ? 1 : 0
        };
    }
}
