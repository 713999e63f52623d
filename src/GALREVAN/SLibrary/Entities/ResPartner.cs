using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models;

namespace GALREVAN.SLibrary.Entities.ResPartner;

/// <summary>A reader card: its Id is the reader id of visits, finance and loans, its Code the card number.</summary>
public class UserCardEntity : UserCardRequestModel, ITenantEntity, IAuditedEntity
{
    public Guid ApplicationId { get; set; }
    /// <summary>Where the card's photo is stored.</summary>
    public string PhotoPath { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class PhotoImportBatchEntity : ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string FileName { get; set; }
    public string ArchivePath { get; set; }
    public PhotoImportStatus Status { get; set; }
    public int TotalImages { get; set; }
    public int Matched { get; set; }
    public int Unmatched { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>One image of a photo import: matched to a card when Reason is empty.</summary>
public class PhotoImportRowEntity : ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid BatchId { get; set; }
    public string EntryKey { get; set; }
    public string FileName { get; set; }
    public string CardCode { get; set; }
    public string Reason { get; set; }
    public bool Imported { get; set; }
}
