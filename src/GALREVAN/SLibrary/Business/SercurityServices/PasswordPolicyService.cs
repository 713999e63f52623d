/*
 * Keeps one password policy per application. SaveAsync updates the application's existing policy
 * row or inserts the first one. GetAsync returns that row, or a new unsaved entity for the
 * application when none exists.
 */
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.SercurityServices;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.SercurityServices.Model
{
    /// <summary>The application's password rules; the values here are the defaults until one is saved.</summary>
    public class PasswordPolicyRequestModel
    {
        public int MinLength { get; set; } = 8;
        public bool RequireUppercase { get; set; } = true;
        public bool RequireLowercase { get; set; } = true;
        public bool RequireDigit { get; set; } = true;
        public bool RequireSpecialCharacter { get; set; } = true;
        /// <summary>Days until a password expires; 0 for never.</summary>
        public int ExpiryDays { get; set; } = 90;
        /// <summary>How many earlier passwords may not be used again.</summary>
        public int PasswordHistoryCount { get; set; } = 5;
        /// <summary>Failed sign-ins after which the account locks.</summary>
        public int MaxFailedAttempts { get; set; } = 5;
    }
}

namespace GALREVAN.SLibrary.Business.SercurityServices
{
    public interface IPasswordPolicyService
    {
        Task<PasswordPolicyEntity> SaveAsync(Guid applicationId, Guid userId, PasswordPolicyRequestModel model);
        Task<PasswordPolicyEntity> GetAsync(Guid applicationId, Guid userId);
    }

    public class PasswordPolicyService(SLibraryDbContext db) : IPasswordPolicyService
    {
        public async Task<PasswordPolicyEntity> SaveAsync(Guid applicationId, Guid userId, PasswordPolicyRequestModel model)
        {
            // Takes the application's first policy row with no ordering. Once a row exists it is
            // updated rather than joined by another.
            var saved = await db.Rows<PasswordPolicyEntity>(applicationId).FirstOrDefaultAsync();
            return saved == null
                ? await db.InsertAsync(applicationId, new PasswordPolicyEntity().Fill(model), userId)
                : await db.UpdateAsync(saved.Fill(model), userId);
        }

        /// <summary>
        /// The fallback entity is not added to the context or saved; only its ApplicationId is set
        /// here.
        /// </summary>
        public async Task<PasswordPolicyEntity> GetAsync(Guid applicationId, Guid userId) =>
            await db.Rows<PasswordPolicyEntity>(applicationId).FirstOrDefaultAsync()
            ?? new PasswordPolicyEntity { ApplicationId = applicationId };
    }
}
