/*
 * Stores numbering patterns through the generic tenant CRUD base, searchable by name and prefix,
 * and hands out consecutive codes from a pattern while moving its stored next number on.
 */
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.NumberingPatterns;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Model
{
    /// <summary>Numbers codes: the prefix, then the running number padded to Digits.</summary>
    public class NumberingPatternModel
    {
        public string Name { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// A minimum width only: PadLeft adds zeros but never cuts, so a number longer than Digits
        /// keeps all its digits.
        /// </summary>
        public int Digits { get; set; } = 6;
        public long NextNumber { get; set; } = 1;
    }

    public class NumberingPatternQueryModel : KeywordQueryModel;
}

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Service
{
    public interface INumberingPatternService : ITenantCrudService<NumberingPatternEntity, NumberingPatternModel, NumberingPatternQueryModel>
    {
        /// <summary>Hands out the pattern's next <paramref name="count"/> codes and moves its next number on.</summary>
        Task<List<string>> TakeCodesAsync(Guid applicationId, Guid id, int count, CancellationToken cancellationToken);
    }

    public class NumberingPatternService(SLibraryDbContext db)
        : TenantCrudService<NumberingPatternEntity, NumberingPatternModel, NumberingPatternQueryModel>(
            db, "NumberingPatternNotFound", x => x.Name, x => x.Prefix), INumberingPatternService
    {
        /// <summary>
        /// Example: Prefix "B", Digits 6, NextNumber 41 and count 3 give B000041, B000042 and
        /// B000043, and NextNumber 44 is saved. A count of 0 returns an empty list and leaves
        /// NextNumber unchanged; a negative count makes Enumerable.Range throw.
        /// </summary>
        public async Task<List<string>> TakeCodesAsync(Guid applicationId, Guid id, int count, CancellationToken cancellationToken)
        {
            var pattern = await GetByIdAsync(applicationId, id, cancellationToken);
            var codes = Enumerable.Range(0, count)
                .Select(i => pattern.Prefix + (pattern.NextNumber + i).ToString().PadLeft(pattern.Digits, '0')).ToList();
            pattern.NextNumber += count;
            await Db.SaveChangesAsync(cancellationToken);
            return codes;
        }
    }
}
