/*
 * Manages named groups of reader cards within one application, with membership stored as separate
 * rows that each link a group id to a card id. Reads build the response through Describe. The list
 * counts each group's members, while a single read also loads the member cards sorted by code.
 * Update, add and remove all return the group as GetByIdAsync reads it. In both reads, only member
 * rows whose card still exists in the application are counted. Deleting groups removes their
 * member rows as well.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.UserCardGroup.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ResPartner;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.UserCardGroup.Models
{
    public class UserCardGroupRequestModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Adds nothing to the keyword paging query; ListAsync applies the keyword to Name and
    /// Description.
    /// </summary>
    public class UserCardGroupQueryModel : KeywordQueryModel;

    public class UserCardGroupDeleteRequestModel
    {
        /// <summary>
        /// Defaults to an empty list, so a body without Ids matches no rows.
        /// </summary>
        public List<Guid> Ids { get; set; } = [];
    }

    public class UserCardGroupMembersRequestModel
    {
        public List<Guid> UserCardIds { get; set; } = [];
    }

    /// <summary>A group with its member count, and with its members when read alone.</summary>
    public class UserCardGroupDetailResponseModel : UserCardGroupRequestModel
    {
        public Guid Id { get; set; }
        public int MemberCount { get; set; }
        /// <summary>
        /// Filled only by GetByIdAsync; ListAsync and CreateAsync leave it null and set only
        /// MemberCount.
        /// </summary>
        public List<UserCardEntity> Members { get; set; }
    }

    public class UserCardGroupListResponseModel
    {
        public List<UserCardGroupDetailResponseModel> Content { get; set; }
        public int TotalRecords { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.UserCardGroup
{
    public interface IUserCardGroupService
    {
        Task<UserCardGroupListResponseModel> ListAsync(Guid applicationId, UserCardGroupQueryModel query);
        Task<UserCardGroupDetailResponseModel> GetByIdAsync(Guid applicationId, Guid id);
        Task<UserCardGroupDetailResponseModel> CreateAsync(Guid applicationId, UserCardGroupRequestModel model);
        Task<UserCardGroupDetailResponseModel> UpdateAsync(Guid applicationId, Guid id, UserCardGroupRequestModel model);
        Task DeleteAsync(Guid applicationId, List<Guid> ids);
        Task<UserCardGroupDetailResponseModel> AddMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model);
        Task<UserCardGroupDetailResponseModel> RemoveMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model);
    }

    /// <summary>Groups of reader cards; a card may be in several groups, once in each.</summary>
    public class UserCardGroupService(SLibraryDbContext db) : IUserCardGroupService
    {
        private const string NotFound = "UserCardGroupNotFound";

        public async Task<UserCardGroupListResponseModel> ListAsync(Guid applicationId, UserCardGroupQueryModel query)
        {
            // Groups are ordered by name, not newest first as in TenantCrudService.
            var page = await db.Rows<UserCardGroupEntity>(applicationId).WhereKeyword(query.Keyword, x => x.Name, x => x.Description)
                .OrderBy(x => x.Name).ToPaginationAsync(query);
            var content = new List<UserCardGroupDetailResponseModel>();
            // Left as an unexecuted query so it can be composed into each count below, where
            // member rows pointing at cards that no longer exist are not counted.
            var cards = db.Rows<UserCardEntity>(applicationId).Select(x => x.Id);
            // Issues one count query per group on the page, so a page of 20 groups costs 20 extra
            // queries.
            foreach (var group in page.Content)
                content.Add(Describe(group, await Members(applicationId, group.Id).CountAsync(x => cards.Contains(x.UserCardId))));
            return new UserCardGroupListResponseModel { Content = content, TotalRecords = page.TotalRecords };
        }

        public async Task<UserCardGroupDetailResponseModel> GetByIdAsync(Guid applicationId, Guid id)
        {
            var group = await db.FindOrThrowAsync<UserCardGroupEntity>(applicationId, id, NotFound);
            // Cards are read through the member ids, so a member row whose card is gone is left
            // out, and MemberCount equals the number of cards returned.
            var members = Members(applicationId, id).Select(x => x.UserCardId);
            var cards = await db.Rows<UserCardEntity>(applicationId).Where(x => members.Contains(x.Id)).OrderBy(x => x.Code).ToListAsync();
            var result = Describe(group, cards.Count);
            result.Members = cards;
            return result;
        }

        public async Task<UserCardGroupDetailResponseModel> CreateAsync(Guid applicationId, UserCardGroupRequestModel model) =>
            Describe(await db.InsertAsync(applicationId, new UserCardGroupEntity().Fill(model)), 0);

        public async Task<UserCardGroupDetailResponseModel> UpdateAsync(Guid applicationId, Guid id, UserCardGroupRequestModel model)
        {
            // An unknown id fails here first; after saving, the group is read again so the reply
            // carries its current members and count.
            await db.UpdateAsync((await db.FindOrThrowAsync<UserCardGroupEntity>(applicationId, id, NotFound)).Fill(model));
            return await GetByIdAsync(applicationId, id);
        }

        public async Task DeleteAsync(Guid applicationId, List<Guid> ids)
        {
            // The groups' member rows are staged for removal before the groups themselves, so no
            // membership is left pointing at a deleted group.
            db.RemoveRange(await db.Rows<UserCardGroupMemberEntity>(applicationId).Where(x => ids.Contains(x.GroupId)).ToListAsync());
            await db.RemoveAsync<UserCardGroupEntity>(applicationId, ids, NotFound);
        }

        public async Task<UserCardGroupDetailResponseModel> AddMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model)
        {
            // Nothing is staged until both the group and every requested card id have been
            // checked; the card check uses the UserCardNotFound key.
            await db.FindOrThrowAsync<UserCardGroupEntity>(applicationId, id, NotFound);
            await db.FindAllAsync<UserCardEntity>(applicationId, model.UserCardIds, "UserCardNotFound");
            var present = await Members(applicationId, id).Select(x => x.UserCardId).ToListAsync();
            // Given the request [A, B, B, C] with A already a member, Distinct gives [A, B, C] and
            // Except removes A, so only B and C get new rows; this keeps each card once per group.
            db.AddRange(model.UserCardIds.Distinct().Except(present).Select(card => new UserCardGroupMemberEntity
            {
                Id = Guid.NewGuid(), ApplicationId = applicationId, GroupId = id, UserCardId = card
            }));
            await db.SaveChangesAsync();
            return await GetByIdAsync(applicationId, id);
        }

        public async Task<UserCardGroupDetailResponseModel> RemoveMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model)
        {
            // Ids that are not members are ignored. The group is not looked up first, so an
            // unknown group id removes nothing and fails only in the final GetByIdAsync.
            db.RemoveRange(await Members(applicationId, id).Where(x => model.UserCardIds.Contains(x.UserCardId)).ToListAsync());
            await db.SaveChangesAsync();
            return await GetByIdAsync(applicationId, id);
        }

        private IQueryable<UserCardGroupMemberEntity> Members(Guid applicationId, Guid groupId) =>
            db.Rows<UserCardGroupMemberEntity>(applicationId).Where(x => x.GroupId == groupId);

        /// <summary>
        /// Id and MemberCount are set in the initializer; Name and Description come from the group
        /// through Fill, typed on UserCardGroupRequestModel.
        /// </summary>
        private static UserCardGroupDetailResponseModel Describe(UserCardGroupEntity group, int members) =>
            new UserCardGroupDetailResponseModel { Id = group.Id, MemberCount = members }.Fill<UserCardGroupDetailResponseModel, UserCardGroupRequestModel>(group);
    }
}
