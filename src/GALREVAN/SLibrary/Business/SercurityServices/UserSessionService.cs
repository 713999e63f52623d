/*
 * Tracks each user's sessions within an application, keyed by user and session id, and tells the
 * caller whether a session is active, near expiry or expired. ValidateAsync and ResetAsync both go
 * through LoadAsync, which finds the row or inserts one expiring a configured duration from now.
 * They then call Describe, which classifies the row against the current UTC time. ResetAsync moves
 * the expiry forward, but only while the session is inside its warning window. The duration and
 * warning length are read from configuration on each use.
 */
using GALREVAN.SLibrary.Entities.UserSession;
using GALREVAN.SLibrary.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public enum UserSessionStatus
{
    Active,
    /// <summary>Inside the window before expiry in which the session may be reset.</summary>
    Warning,
    Expired,
    AutoLoggedOut
}

public class UserSessionResponse
{
    public Guid SessionId { get; set; }
    public DateTime ServerTime { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int WarningSeconds { get; set; }
}

public class UserSessionResetResponse : UserSessionResponse
{
    public string Token { get; set; }
}

/// <summary>What ValidateAsync and ResetAsync answer.</summary>
public class UserSessionResult
{
    public bool Succeeded { get; set; }
    public UserSessionResponse Session { get; set; }
    public UserSessionStatus Status { get; set; }
}

public interface IUserSessionService
{
    Task<UserSessionResult> ValidateAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken);
    Task<UserSessionResult> ResetAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken);
}

/// <summary>
/// Sessions per sid, application and user. Sign-in is another service, so a valid token's sid that has
/// not been seen starts a session of the configured length.
/// </summary>
public class UserSessionService(SLibraryDbContext db, IConfiguration configuration) : IUserSessionService
{
    /// <summary>
    /// Read on every access, so a configuration change takes effect without a restart; defaults to
    /// 1800 seconds (30 minutes) when Session:DurationSeconds is not set.
    /// </summary>
    private TimeSpan Duration => TimeSpan.FromSeconds(configuration.GetValue("Session:DurationSeconds", 1800));
    /// <summary>
    /// Defaults to 120 seconds; Describe treats this many seconds before ExpiresAt as the warning
    /// window.
    /// </summary>
    private int WarningSeconds => configuration.GetValue("Session:WarningSeconds", 120);

    public async Task<UserSessionResult> ValidateAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken) =>
        Describe(await LoadAsync(applicationId, userId, sessionId, cancellationToken));

    public async Task<UserSessionResult> ResetAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken)
    {
        var row = await LoadAsync(applicationId, userId, sessionId, cancellationToken);
        var current = Describe(row);
        // Active and Expired sessions come back unchanged with Succeeded false, so a reset can
        // neither extend a session early nor revive an expired one.
        if (current.Status != UserSessionStatus.Warning) return current;
        // The new expiry counts from now, not from the old ExpiresAt: a reset at 10:29 with the
        // 1800-second default gives 10:59.
        row.ExpiresAt = DateTime.UtcNow + Duration;
        await db.SaveChangesAsync(cancellationToken);
        return Describe(row, true);
    }

    /// <summary>
    /// An unseen sid for this user is inserted rather than rejected, so the first call for a
    /// session starts its clock.
    /// </summary>
    private async Task<UserSessionEntity> LoadAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken) =>
        await db.Rows<UserSessionEntity>(applicationId).FirstOrDefaultAsync(x => x.UserId == userId && x.SessionId == sessionId, cancellationToken)
        ?? await db.InsertAsync(applicationId, new UserSessionEntity { UserId = userId, SessionId = sessionId, ExpiresAt = DateTime.UtcNow + Duration },
            cancellationToken: cancellationToken);

    private UserSessionResult Describe(UserSessionEntity row, bool succeeded = false)
    {
        var now = DateTime.UtcNow;
        // Checked from the end backwards: with ExpiresAt 10:30:00 and 120 warning seconds,
        // 10:27:59 is Active, 10:28:00 to 10:29:59 is Warning, and 10:30:00 or later is Expired.
        var status = now >= row.ExpiresAt ? UserSessionStatus.Expired
            : now >= row.ExpiresAt.AddSeconds(-WarningSeconds) ? UserSessionStatus.Warning
            : UserSessionStatus.Active;
        return new UserSessionResult
        {
            Succeeded = succeeded,
            Status = status,
            Session = new UserSessionResponse
            {
                SessionId = row.SessionId, ServerTime = now, ExpiresAt = row.ExpiresAt, WarningSeconds = WarningSeconds
            }
        };
    }
}
