/*
 * Stores a session per application, user and session id, with an expiry that UserSessionService
 * sets from UTC time when it creates or resets the session.
 */
namespace GALREVAN.SLibrary.Entities.UserSession;

public class UserSessionEntity : ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid UserId { get; set; }
    public Guid SessionId { get; set; }
    public DateTime ExpiresAt { get; set; }
}
