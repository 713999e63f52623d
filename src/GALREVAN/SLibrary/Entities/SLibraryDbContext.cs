using System.Linq.Expressions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Entities;
using GALREVAN.SLibrary.Entities.BookAcquisitionOrder;
using GALREVAN.SLibrary.Entities.Node;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// The program's one database: its own tables (every ITenantEntity) and those of the stand-ins that keep data.
/// </summary>
public class SLibraryDbContext(DbContextOptions<SLibraryDbContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Any class in this assembly that implements ITenantEntity becomes a table, with no
        // further registration.
        foreach (var type in GetType().Assembly.GetTypes().Where(t => t.IsClass && typeof(ITenantEntity).IsAssignableFrom(t)))
            modelBuilder.Entity(type);
        modelBuilder.Entity<OrderLineItemEntity>();
        // These owned values and collections live as JSON inside their owner's row, not in tables
        // of their own.
        modelBuilder.Entity<NodeEntity>().OwnsOne(x => x.FileMetadataObject, metadata => metadata.ToJson());
        modelBuilder.Entity<BookAcquisitionOrderEntity>().OwnsMany(x => x.Lines, lines => lines.ToJson());
        modelBuilder.Entity<TransferOrderEntity>().OwnsMany(x => x.Items, items => items.ToJson());
        // Codes are unique per application. A duplicate fails at SaveChanges, which is why the
        // import checks codes that are already taken.
        modelBuilder.Entity<VariantEntity>().HasIndex(x => new { x.ApplicationId, x.Code }).IsUnique();
        modelBuilder.Entity<UserCardEntity>().HasIndex(x => new { x.ApplicationId, x.Code }).IsUnique();
        modelBuilder.Entity<SerialSubscriptionEntity>().HasMany(x => x.LineItems).WithOne().HasForeignKey(x => x.SubscriptionId);
        var invoice = modelBuilder.Entity<ReaderInvoiceEntity>();
        invoice.HasMany(x => x.Transactions).WithOne().HasForeignKey(x => x.InvoiceId);
        invoice.HasMany(x => x.Adjustments).WithOne().HasForeignKey(x => x.InvoiceId);

        // SQLite keeps no time zone: every time is UTC and reads back as such.
        var utc = new ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        // This runs after every entity is registered, so it reaches every DateTime, including
        // those in owned types such as AuditInfo. Writes pass the value through unchanged, so only
        // UTC values should be stored.
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                     .Where(p => p.ClrType == typeof(DateTime) || p.ClrType == typeof(DateTime?)))
            property.SetValueConverter(utc);
    }
}

/// <summary>A row that belongs to one application.</summary>
public interface ITenantEntity
{
    /// <summary>
    /// InsertAsync always overwrites Id and ApplicationId.
    /// </summary>
    Guid Id { get; set; }
    Guid ApplicationId { get; set; }
}

/// <summary>A row that records who made it and who changed it last.</summary>
public interface IAuditedEntity
{
    AuditInfo Audit { get; set; }
}

/// <summary>
/// Owned: its fields are columns of the owning row.
/// </summary>
[Owned]
public class AuditInfo
{
    public Guid? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public static class TenantStore
{
    /// <summary>
    /// The tenant filter for reads. Queries that skip it see every application's rows.
    /// </summary>
    public static IQueryable<T> Rows<T>(this DbContext db, Guid applicationId) where T : class, ITenantEntity =>
        db.Set<T>().Where(x => x.ApplicationId == applicationId);

    /// <summary>
    /// A missing row, or one belonging to another application, throws an ArgumentException carrying
    /// the notFound key.
    /// </summary>
    public static async Task<T> FindOrThrowAsync<T>(this DbContext db, Guid applicationId, Guid id, string notFound,
        CancellationToken cancellationToken = default) where T : class, ITenantEntity =>
        await db.Rows<T>(applicationId).FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
        ?? throw new ArgumentException(notFound);

    /// <summary>
    /// Any Id, ApplicationId or Audit already on the row is replaced. Saving here also writes
    /// anything else pending in this context.
    /// </summary>
    public static async Task<T> InsertAsync<T>(this DbContext db, Guid applicationId, T row, Guid? actorId = null,
        CancellationToken cancellationToken = default) where T : class, ITenantEntity
    {
        row.Id = Guid.NewGuid();
        row.ApplicationId = applicationId;
        if (row is IAuditedEntity audited)
        {
            audited.Audit = new AuditInfo { CreatedBy = actorId, CreatedAt = DateTime.UtcNow };
        }
        db.Add(row);
        await db.SaveChangesAsync(cancellationToken);
        return row;
    }

    /// <summary>
    /// The row must be tracked by this context, and Audit must not be null. This only stamps the
    /// audit fields and saves.
    /// </summary>
    public static async Task<T> UpdateAsync<T>(this DbContext db, T row, Guid? actorId = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (row is IAuditedEntity audited)
        {
            (audited.Audit.UpdatedBy, audited.Audit.UpdatedAt) = (actorId, DateTime.UtcNow);
        }
        await db.SaveChangesAsync(cancellationToken);
        return row;
    }

    /// <summary>The application's rows with these ids; one that is not there is refused.</summary>
    public static async Task<List<T>> FindAllAsync<T>(this DbContext db, Guid applicationId, ICollection<Guid> ids, string notFound,
        CancellationToken cancellationToken = default) where T : class, ITenantEntity
    {
        var rows = await db.Rows<T>(applicationId).Where(x => ids.Contains(x.Id)).ToListAsync(cancellationToken);
        // The count is compared against the distinct ids, so repeats pass. For example, [a, a, b]
        // with both present gives 2 rows against 2 ids. Empty ids give an empty list.
        return rows.Count == ids.Distinct().Count() ? rows : throw new ArgumentException(notFound);
    }

    public static async Task RemoveAsync<T>(this DbContext db, Guid applicationId, ICollection<Guid> ids, string notFound,
        CancellationToken cancellationToken = default) where T : class, ITenantEntity
    {
        // All or nothing: one unknown id throws before anything is removed.
        db.RemoveRange(await db.FindAllAsync<T>(applicationId, ids, notFound, cancellationToken));
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Maps the page's content in memory and keeps its paging numbers.
    /// </summary>
    public static Pagination<TOut> Select<TIn, TOut>(this Pagination<TIn> page, Func<TIn, TOut> map) => new()
    {
        Content = page.Content.Select(map).ToList(), TotalRecords = page.TotalRecords, CurrentPage = page.CurrentPage, PageSize = page.PageSize
    };

    /// <summary>Copies every property of the model's own type onto the row that extends it.</summary>
    public static T Fill<T, TModel>(this T row, TModel model) where T : TModel
    {
        // Only the properties declared on TModel are copied. Row-only members such as Id,
        // ApplicationId and Audit are left untouched.
        foreach (var property in typeof(TModel).GetProperties().Where(p => p.CanRead && p.CanWrite))
            property.SetValue(row, property.GetValue(model));
        return row;
    }

    /// <summary>Rows where any of the fields holds the keyword (SQL LIKE, the keyword as a parameter).</summary>
    public static IQueryable<T> WhereKeyword<T>(this IQueryable<T> query, string keyword, params Expression<Func<T, string>>[] fields)
    {
        // A null or blank keyword applies no filter.
        if (string.IsNullOrWhiteSpace(keyword)) return query;
        // The pattern sits inside an object so EF Core sends it as a parameter. A % or _ in the
        // keyword still acts as a LIKE wildcard.
        var pattern = new { Value = $"%{keyword.Trim()}%" };
        var row = Expression.Parameter(typeof(T));
        var like = typeof(DbFunctionsExtensions).GetMethod(nameof(DbFunctionsExtensions.Like),
            [typeof(DbFunctions), typeof(string), typeof(string)]);
        // The fields are joined with OR. For keyword " ab " and fields Name and Description, the
        // filter is Name LIKE '%ab%' OR Description LIKE '%ab%'. With no fields, Aggregate throws.
        var body = fields
            .Select(field => (Expression)Expression.Call(like, Expression.Constant(EF.Functions),
                Expression.Invoke(field, row), Expression.Property(Expression.Constant(pattern), "Value")))
            .Aggregate(Expression.OrElse);
        return query.Where(Expression.Lambda<Func<T, bool>>(body, row));
    }
}
