/*
 * Manages serial subscriptions and their issues. Creating a subscription lays out its expected
 * issues between the start and end dates from a frequency definition. More issues can be added
 * from an Excel sheet, which is checked row by row and saved in one go. Publishing an issue
 * creates a "serial-issue" node and links it to the issue, and CreateForSerialIssuesAsync accepts
 * only such nodes for copies. SerialOrderService answers the serial-order calls by handing them to
 * the subscription service and remapping the models it returns.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Model;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.ExportImport.Business;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model
{
    /// <summary>
    /// Publishing moves an issue from Expected to Published and refuses to publish it a second
    /// time.
    /// </summary>
    public enum SerialIssueStatus
    {
        Expected,
        Published
    }

    /// <summary>A subscription to a serial, with its issues.</summary>
    public class SerialSubscriptionModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public string Supplier { get; set; }
        public Guid FrequencyDefinitionId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Ignored on create: CreateSerialSubscription replaces it with the generated issues.
        /// </summary>
        public List<SerialSubscriptionLineItem> LineItems { get; set; } = [];
    }

    /// <summary>One issue of a subscription (request and table alike); NodeId is its node once published.</summary>
    public class SerialSubscriptionLineItem : ITenantEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid SubscriptionId { get; set; }
        /// <summary>
        /// Generated issues are numbered from 1 in date order; the import refuses a number the
        /// subscription already has.
        /// </summary>
        public int IssueNumber { get; set; }
        public DateTime ExpectedDate { get; set; }
        public SerialIssueStatus Status { get; set; }
        public Guid? NodeId { get; set; }
    }

    public class SerialSubscriptionFilterModel : KeywordQueryModel;

    public class SerialIssueImportResult
    {
        /// <summary>
        /// Every row read is either counted here or listed in Refused.
        /// </summary>
        public int Taken { get; set; }
        /// <summary>The reason for each refused row, by its row number.</summary>
        public Dictionary<int, string> Refused { get; set; } = [];
    }
}

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model
{
    /// <summary>
    /// Carries the same fields as a subscription, so the order service can pass it straight to the
    /// subscription service.
    /// </summary>
    public class SerialOrderModel : SerialSubscriptionModel;

    public class SerialOrderFilterModel : SerialSubscriptionFilterModel;

    public class SerialIssueConfirmRequest
    {
        public Guid Id { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service
{
    public interface ISerialSubscriptionService
    {
        Task<Pagination<SerialSubscriptionModel>> GetSerialSubscriptions(Guid applicationId, SerialSubscriptionFilterModel model, RequestUser actor);
        Task<SerialSubscriptionModel> GetSerialSubscriptionById(Guid applicationId, Guid id, RequestUser actor);
        Task<SerialSubscriptionModel> CreateSerialSubscription(Guid applicationId, SerialSubscriptionModel model, RequestUser actor);
        Task<SerialIssueImportResult> ImportFileExcelAsync(Guid applicationId, IFormFile file, RequestUser actor);
        Task<bool> DeleteSerialSubscription(Guid applicationId, Guid id, RequestUser actor);
        Task DeleteManySerialSubscription(Guid applicationId, List<Guid> ids, RequestUser actor);
        Task<SerialSubscriptionLineItem> PublishSerialIssue(Guid applicationId, SerialSubscriptionLineItem model, RequestUser actor);
        Task<List<SerialSubscriptionLineItem>> PublishSerialIssues(Guid applicationId, List<SerialSubscriptionLineItem> models, RequestUser actor);
    }

    /// <summary>Subscriptions lay out their expected issues by their frequency; a published issue gets a "serial-issue" node.</summary>
    public class SerialSubscriptionService(SLibraryDbContext db, IFrequencyDefinitionService frequencies, INodeService nodes)
        : ISerialSubscriptionService
    {
        private const string NotFound = "SerialSubscriptionNotFound";

        /// <summary>
        /// A null filter gives a null keyword, which is otherwise matched against code, title or
        /// supplier; each entity on the page is cast to the model type it derives from, which
        /// copies no fields.
        /// </summary>
        public async Task<Pagination<SerialSubscriptionModel>> GetSerialSubscriptions(Guid applicationId, SerialSubscriptionFilterModel model, RequestUser actor) =>
            (await db.Rows<SerialSubscriptionEntity>(applicationId).WhereKeyword(model?.Keyword, x => x.Code, x => x.Title, x => x.Supplier)
                .OrderBy(x => x.Code).ToPaginationAsync(model)).Select(x => (SerialSubscriptionModel)x);

        /// <summary>
        /// The filtered Include loads the issues sorted by IssueNumber, and a missing id throws
        /// NotFound.
        /// </summary>
        public async Task<SerialSubscriptionModel> GetSerialSubscriptionById(Guid applicationId, Guid id, RequestUser actor) =>
            await db.Rows<SerialSubscriptionEntity>(applicationId).Include(x => x.LineItems.OrderBy(i => i.IssueNumber))
                .FirstOrDefaultAsync(x => x.Id == id) ?? throw new ArgumentException(NotFound);

        public async Task<SerialSubscriptionModel> CreateSerialSubscription(Guid applicationId, SerialSubscriptionModel model, RequestUser actor)
        {
            // The frequency must exist and have an Interval of at least 1 before anything is
            // built.
            var frequency = await frequencies.GetByIdAsync(applicationId, model.FrequencyDefinitionId, default);
            if (frequency.Interval < 1) throw new ArgumentException("FrequencyInvalid");
            var subscription = new SerialSubscriptionEntity().Fill(model);
            // Any issues sent in the request are dropped, and only the generated ones are stored.
            subscription.LineItems = [];
            // The first issue falls on StartDate itself. Each later date comes from
            // frequency.Next, which is given the start date and the number of issues made so far,
            // not the previous date. EndDate is included, generation stops at the first date past
            // it, and a StartDate after EndDate yields no issues.
            for (var date = model.StartDate; date <= model.EndDate; date = frequency.Next(model.StartDate, subscription.LineItems.Count))
                subscription.LineItems.Add(new SerialSubscriptionLineItem
                {
                    ApplicationId = applicationId, IssueNumber = subscription.LineItems.Count + 1, ExpectedDate = date
                });
            // The subscription and its issues are inserted together.
            return await db.InsertAsync(applicationId, subscription, actor.UserId);
        }

        /// <summary>Adds issues from an .xlsx of subscription code, issue number and expected date.</summary>
        public async Task<SerialIssueImportResult> ImportFileExcelAsync(Guid applicationId, IFormFile file, RequestUser actor)
        {
            var result = new SerialIssueImportResult();
            // All subscriptions of the application are loaded once with their issues, so every row
            // is matched in memory.
            var subscriptions = await db.Rows<SerialSubscriptionEntity>(applicationId).Include(x => x.LineItems).ToListAsync();
            // Each row yields its row number, the trimmed code from column 1, the issue number as
            // text from column 2, and the date from column 3, or null when TryDate fails.
            foreach (var (row, code, number, date) in ExcelSheet.Read(file.OpenReadStream(), line =>
                         (line.RowNumber(), line.Cell(1).GetString().Trim(), line.Cell(2).GetValue<string>(),
                             ExcelSheet.TryDate(line.Cell(3), out var expected) ? expected : null)))
            {
                var subscription = subscriptions.FirstOrDefault(x => x.Code == code);
                // Checks run in this order, and the first failure becomes the reason: unknown
                // code, issue number that is not an integer, missing or unreadable date, issue
                // number already present. Issues added by earlier rows are already in LineItems,
                // so if two rows carry the same code and number, the first is taken and the second
                // is refused with SerialIssueExists.
                var reason = subscription == null ? NotFound : !int.TryParse(number, out var issue) ? "InvalidIssueNumber"
                    : date == null ? "InvalidDate" : subscription.LineItems.Any(x => x.IssueNumber == issue) ? "SerialIssueExists" : null;
                if (reason != null)
                {
                    result.Refused[row] = reason;
                    continue;
                }
                // Added to the loaded subscription; nothing is written until the single save after
                // the loop, which stores all accepted rows together.
                subscription.LineItems.Add(new SerialSubscriptionLineItem
                {
                    ApplicationId = applicationId, IssueNumber = int.Parse(number), ExpectedDate = date.Value
                });
                result.Taken++;
            }
            await db.SaveChangesAsync();
            return result;
        }

        public async Task<bool> DeleteSerialSubscription(Guid applicationId, Guid id, RequestUser actor)
        {
            // A single delete is the list delete with one id, so a missing id fails the same way.
            await DeleteManySerialSubscription(applicationId, [id], actor);
            return true;
        }

        /// <summary>
        /// A null list is passed on as empty.
        /// </summary>
        public Task DeleteManySerialSubscription(Guid applicationId, List<Guid> ids, RequestUser actor) =>
            db.RemoveAsync<SerialSubscriptionEntity>(applicationId, ids ?? [], NotFound);

        public async Task<SerialSubscriptionLineItem> PublishSerialIssue(Guid applicationId, SerialSubscriptionLineItem model, RequestUser actor)
        {
            // Only model.Id is read; the other fields of the incoming line item are ignored.
            var issue = await db.FindOrThrowAsync<SerialSubscriptionLineItem>(applicationId, model.Id, "SerialIssueNotFound");
            if (issue.Status == SerialIssueStatus.Published) throw new ArgumentException("SerialIssueAlreadyPublished");
            var subscription = await db.FindOrThrowAsync<SerialSubscriptionEntity>(applicationId, issue.SubscriptionId, NotFound);
            // The node is created before the issue is marked, and its name is built from the
            // subscription title and the issue number.
            var node = await nodes.CreateAsync(applicationId, new NodeEntity { Name = $"{subscription.Title} - số {issue.IssueNumber}", Type = "serial-issue" });
            (issue.Status, issue.NodeId) = (SerialIssueStatus.Published, node.Id);
            await db.SaveChangesAsync();
            return issue;
        }

        public async Task<List<SerialSubscriptionLineItem>> PublishSerialIssues(Guid applicationId, List<SerialSubscriptionLineItem> models, RequestUser actor)
        {
            var published = new List<SerialSubscriptionLineItem>();
            // Issues are published one at a time in list order and each is saved on its own, so a
            // failure stops the loop with the earlier issues already published.
            foreach (var model in models)
                published.Add(await PublishSerialIssue(applicationId, model, actor));
            return published;
        }
    }
}

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Service
{
    public interface ISerialOrderService
    {
        Task<Pagination<SerialOrderModel>> GetSerialOrders(Guid applicationId, SerialOrderFilterModel model, RequestUser actor);
        Task<SerialOrderModel> GetSerialOrderById(Guid applicationId, Guid id, RequestUser actor);
        Task<SerialOrderModel> CreateSerialModel(Guid applicationId, SerialOrderModel model, RequestUser actor);
        Task<SerialSubscriptionLineItem> PublishSerialIssue(Guid applicationId, SerialIssueConfirmRequest model, RequestUser actor);
    }

    /// <summary>The first version's calls, answered from the same subscriptions by the second version's service.</summary>
    public class SerialOrderService(ISerialSubscriptionService subscriptions) : ISerialOrderService
    {
        /// <summary>
        /// Remaps a subscription model to the order model through AutoMapperUtils.
        /// </summary>
        private static SerialOrderModel Order(SerialSubscriptionModel model) => AutoMapperUtils.AutoMap<SerialSubscriptionModel, SerialOrderModel>(model);

        /// <summary>
        /// The order filter is passed as it is, since it derives from the subscription filter, and
        /// each entry on the page is remapped.
        /// </summary>
        public async Task<Pagination<SerialOrderModel>> GetSerialOrders(Guid applicationId, SerialOrderFilterModel model, RequestUser actor) =>
            (await subscriptions.GetSerialSubscriptions(applicationId, model, actor)).Select(Order);

        public async Task<SerialOrderModel> GetSerialOrderById(Guid applicationId, Guid id, RequestUser actor) =>
            Order(await subscriptions.GetSerialSubscriptionById(applicationId, id, actor));

        public async Task<SerialOrderModel> CreateSerialModel(Guid applicationId, SerialOrderModel model, RequestUser actor) =>
            Order(await subscriptions.CreateSerialSubscription(applicationId, model, actor));

        /// <summary>
        /// Only the id is set, since PublishSerialIssue reads nothing else from the line item.
        /// </summary>
        public Task<SerialSubscriptionLineItem> PublishSerialIssue(Guid applicationId, SerialIssueConfirmRequest model, RequestUser actor) =>
            subscriptions.PublishSerialIssue(applicationId, new SerialSubscriptionLineItem { Id = model.Id }, actor);
    }
}

namespace GALREVAN.SLibrary.Entities
{
    /// <summary>
    /// Because it derives from the model, the subscription service can return these entities
    /// wherever models are expected.
    /// </summary>
    public class SerialSubscriptionEntity : SerialSubscriptionModel, ITenantEntity, IAuditedEntity
    {
        public Guid ApplicationId { get; set; }
        public AuditInfo Audit { get; set; } = new();
    }
}
