/*
 * Reports and renews the caller's current login session. Both actions read the application and
 * user from the claims provider and the session id from the sid claim. They map the session
 * service's result to 401 or 409 responses carrying short code strings. ResetAsync also issues a
 * new token carrying the same sid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.Identity.Business.Authentication;

namespace GALREVAN.SLibrary.Apis.Controllers;

[Authorize]
[ApiController]
[Route("v{api-version:apiVersion}/sessions/current")]
public sealed class UserSessionController : ControllerBase
{
    private readonly IUserSessionService _sessionService;
    private readonly IUserClaimsProvider _userClaimsProvider;
    private readonly IAuthenticationResponseService _authenticationResponseService;

    public UserSessionController(
        IUserSessionService sessionService,
        IUserClaimsProvider userClaimsProvider,
        IAuthenticationResponseService authenticationResponseService)
    {
        _sessionService = sessionService;
        _userClaimsProvider = userClaimsProvider;
        _authenticationResponseService = authenticationResponseService;
    }

    [HttpGet]
    public async Task<IActionResult> GetCurrentAsync()
    {
        if (!TryGetSessionContext(out var sessionId, out var applicationId, out var userId))
            return Unauthorized(new ResponseObject<string>("SESSION_INACTIVE"));

        var result = await _sessionService.ValidateAsync(applicationId, userId, sessionId, HttpContext.RequestAborted);
        // Only a missing session, Expired or AutoLoggedOut is refused; any other status that comes
        // with a session falls through to 200 with the session data. Expired maps to
        // SESSION_EXPIRED and everything else to SESSION_INACTIVE.
        if (result.Session == null || result.Status is UserSessionStatus.Expired or UserSessionStatus.AutoLoggedOut)
            return Unauthorized(new ResponseObject<string>(
                result.Status == UserSessionStatus.Expired ? "SESSION_EXPIRED" : "SESSION_INACTIVE"));

        return Ok(new ResponseObject<UserSessionResponse>(result.Session));
    }

    [HttpPost("reset")]
    public async Task<IActionResult> ResetAsync()
    {
        var actor = _userClaimsProvider.GetRequestUserInfo(HttpContext);
        // Unlike GetCurrentAsync, this path checks only that the actor is non-null, not that its
        // application or user id is non-empty.
        if (actor == null || !TryGetSessionId(out var sessionId))
            return Unauthorized(new ResponseObject<string>("SESSION_INACTIVE"));

        var result = await _sessionService.ResetAsync(actor.ApplicationId, actor.UserId, sessionId, HttpContext.RequestAborted);
        if (!result.Succeeded || result.Session == null)
        {
            // A failed reset on a session that is still Active gives 409 SESSION_NOT_WARNING
            // instead of 401, since the session remains valid.
            if (result.Status == UserSessionStatus.Active)
                return Conflict(new ResponseObject<string>("SESSION_NOT_WARNING"));
            return Unauthorized(new ResponseObject<string>(
                result.Status == UserSessionStatus.Expired ? "SESSION_EXPIRED" : "SESSION_INACTIVE"));
        }

        // The new token carries the same session id in sid, so TryGetSessionId resolves to the
        // same renewed session on the next request.
        var auth = await _authenticationResponseService.BuildTokenModel(
            actor.ApplicationId,
            actor,
            false,
            new Dictionary<string, string> { ["sid"] = sessionId.ToString() });

        return Ok(new ResponseObject<UserSessionResetResponse>(new UserSessionResetResponse
        {
            Token = auth.Token,
            SessionId = result.Session.SessionId,
            ServerTime = result.Session.ServerTime,
            ExpiresAt = result.Session.ExpiresAt,
            WarningSeconds = result.Session.WarningSeconds
        }));
    }

    private bool TryGetSessionContext(out Guid sessionId, out Guid applicationId, out Guid userId)
    {
        // sessionId must be assigned up front because the && chain below may short-circuit before
        // TryGetSessionId runs. An empty application or user id fails the check.
        sessionId = Guid.Empty;
        var actor = _userClaimsProvider.GetRequestUserInfo(HttpContext);
        applicationId = actor?.ApplicationId ?? Guid.Empty;
        userId = actor?.UserId ?? Guid.Empty;
        return applicationId != Guid.Empty && userId != Guid.Empty && TryGetSessionId(out sessionId);
    }

    private bool TryGetSessionId(out Guid sessionId)
    {
        // A missing sid claim gives a null value, for which Guid.TryParse returns false and sets
        // sessionId to Guid.Empty.
        return Guid.TryParse(User.FindFirst("sid")?.Value, out sessionId);
    }
}
