using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Business.Node.Variant.Models;

namespace GALREVAN.SLibrary.Entities.Node
{
    /// <summary>A catalogue record; its Id is the node id that collections map and copies point to.</summary>
    public class FilenetRecordEntity : FilenetRecordRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid ApplicationId { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}

namespace GALREVAN.SLibrary.Entities.CollectionManager
{
    public class CollectionEntity : CollectionCreateRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }

    public class CollectionNodeMapEntity : ITenantEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid CollectionId { get; set; }
        public Guid NodeId { get; set; }
    }
}

namespace GALREVAN.SLibrary.Entities.Node
{
    /// <summary>A copy; Title is the record's title (or the serial issue's name) when it was made.</summary>
    public class VariantEntity : VariantRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Title { get; set; }
        /// <summary>The library the copy belongs to, where transfers bring it back.</summary>
        public Guid? HomeLibraryId { get; set; }
        public VariantStatus Status { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }

    public class VariantBatchEntity : VariantBatchRequestModel, ITenantEntity, IAuditedEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public VariantBatchStatus Status { get; set; }
        public int Created { get; set; }
        public string Message { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}
