/*
 * Describes how often a serial issue comes out and computes later issue dates from that
 * description. The service adds no behaviour of its own: it hands all storage and search to
 * TenantCrudService along with its not-found code and the Name selector.
 */
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.FrequencyDefinitions;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Model
{
    public enum FrequencyUnit
    {
        Day,
        Week,
        Month,
        Year
    }

    /// <summary>How often a serial comes out: Interval units between two issues.</summary>
    public class FrequencyDefinitionModel
    {
        public string Name { get; set; }
        public FrequencyUnit Unit { get; set; }
        /// <summary>
        /// Next multiplies Interval by count and applies the result to the given date in one step,
        /// so month ends don't drift: monthly with Interval 1, from 31 January count 1 gives the
        /// last day of February and count 2 gives 31 March. Units other than Day, Week and Month
        /// count as years, and count 0 returns the date unchanged.
        /// </summary>
        public int Interval { get; set; } = 1;

        /// <summary>The date of the issue <paramref name="count"/> issues after the one at <paramref name="date"/>.</summary>
        public DateTime Next(DateTime date, int count) => Unit switch
        {
            FrequencyUnit.Day => date.AddDays(Interval * count),
            FrequencyUnit.Week => date.AddDays(7 * Interval * count),
            FrequencyUnit.Month => date.AddMonths(Interval * count),
            _ => date.AddYears(Interval * count)
        };
    }

    public class FrequencyDefinitionQueryModel : KeywordQueryModel;
}

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Service
{
    public interface IFrequencyDefinitionService : ITenantCrudService<FrequencyDefinitionEntity, FrequencyDefinitionModel, FrequencyDefinitionQueryModel>;

    public class FrequencyDefinitionService(SLibraryDbContext db)
        : TenantCrudService<FrequencyDefinitionEntity, FrequencyDefinitionModel, FrequencyDefinitionQueryModel>(
            db, "FrequencyDefinitionNotFound", x => x.Name), IFrequencyDefinitionService;
}
