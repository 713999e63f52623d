/*
 * Defines the stored entities for frequency definitions, numbering patterns and acquisition
 * orders. Each one extends its request model with an Id and the application id that scopes it to a
 * tenant; the first two also carry audit info.
 */
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;

namespace GALREVAN.SLibrary.Entities.FrequencyDefinitions
{
    /// <summary>
    /// Being ITenantEntity and IAuditedEntity over its model, this entity meets the constraints of
    /// TenantCrudService; BookAcquisitionOrderEntity below lacks IAuditedEntity and does not.
    /// </summary>
    public class FrequencyDefinitionEntity : FrequencyDefinitionModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}

namespace GALREVAN.SLibrary.Entities.NumberingPatterns
{
    public class NumberingPatternEntity : NumberingPatternModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}

namespace GALREVAN.SLibrary.Entities.BookAcquisitionOrder
{
    /// <summary>An acquisition order; its lines are kept as JSON in the row.</summary>
    public class BookAcquisitionOrderEntity : BookAcquisitionOrderRequest, ITenantEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        /// <summary>
        /// Stored on the row rather than computed from the order lines in this class.
        /// </summary>
        public decimal Total { get; set; }
    }
}
