using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models;
using GALREVAN.SLibrary.Business.UserCardGroup.Models;

namespace GALREVAN.SLibrary.Entities.ResPartner;

/// <summary>A reader card: its Id is the reader id of visits, finance and loans, its Code the card number.</summary>
public class UserCardEntity : UserCardRequestModel, ITenantEntity, IAuditedEntity
{
    public Guid ApplicationId { get; set; }
    public string PhotoPath { get; set; }
    public AuditInfo Audit { get; set; } = new();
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

public class CardImportBatchEntity : ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid LibraryId { get; set; }
    public string FileName { get; set; }
    public int Total { get; set; }
    public int Valid { get; set; }
    public int Invalid => Total - Valid;
    public bool Confirmed { get; set; }
    public Guid? CreatedBy { get; set; }
}

/// <summary>A row of an Excel import: valid while Message is empty. Id is the row's own.</summary>
public class CardImportRowEntity : UserCardRequestModel, ITenantEntity
{
    public Guid ApplicationId { get; set; }
    public Guid BatchId { get; set; }
    public int RowNumber { get; set; }
    public string Message { get; set; }
}

public class UserCardGroupEntity : UserCardGroupRequestModel, ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
}

public class UserCardGroupMemberEntity : ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid GroupId { get; set; }
    public Guid UserCardId { get; set; }
}

/// <summary>A reader's visit to the library, with the staff who let them in and out.</summary>
public class ReaderVisitEntity : ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid UserCardId { get; set; }
    public string CardNumber { get; set; }
    public string ReaderName { get; set; }
    public DateTime CheckInAt { get; set; }
    public Guid CheckInBy { get; set; }
    public string CheckInByName { get; set; }
    public DateTime? CheckOutAt { get; set; }
    public Guid? CheckOutBy { get; set; }
    public string CheckOutByName { get; set; }
}
