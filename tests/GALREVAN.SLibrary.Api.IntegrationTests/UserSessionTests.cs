/*
 * Checks the current-session endpoints with sessions that last only seconds, so both the reset
 * window and expiry can be reached with real delays. The client carries a sid claim that names the
 * session. A reset is refused before the window opens and accepted inside it. The reset returns a
 * new token with the same sid and a later expiry, and that token is then left to expire.
 */
using System.Net;
using Microsoft.IdentityModel.JsonWebTokens;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>Sessions of four seconds, the last two of them the reset window.</summary>
public class ShortSessionFactory : ApiFactory
{
    protected override Dictionary<string, string> Settings =>
        new() { ["Session:DurationSeconds"] = "4", ["Session:WarningSeconds"] = "2" };
}

public class UserSessionTests(ShortSessionFactory factory) : IClassFixture<ShortSessionFactory>
{
    private const string Url = "/v1/sessions/current";

    [Fact]
    public async Task A_session_is_active_resets_only_in_its_window_and_expires()
    {
        var sid = Guid.NewGuid().ToString();
        var client = factory.Client(new() { ["sid"] = sid });

        var session = await client.GetAsync(Url).Data();
        Assert.Equal(sid, (string)session["sessionId"]);
        Assert.Equal(2, (int)session["warningSeconds"]);
        // Right after start about 4 seconds remain, which is outside the 2-second window, so the
        // reset is refused with 409 Conflict.
        Assert.Equal("SESSION_NOT_WARNING", (string)await client.PostAsync($"{Url}/reset", null).Data(HttpStatusCode.Conflict));

        // After 2.5 seconds about 1.5 seconds remain, inside the window, so this reset succeeds.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        var reset = await client.PostAsync($"{Url}/reset", null).Data();
        var token = (string)reset["token"];
        Assert.Equal(sid, new JsonWebToken(token).GetPayloadValue<string>("sid"));
        Assert.True((DateTime)reset["expiresAt"] > (DateTime)session["expiresAt"]);

        var renewed = factory.WithToken(token);
        await renewed.GetAsync(Url).Data();
        // Waiting 4.5 seconds outlasts the renewed 4-second session, so the same call now fails
        // with 401.
        await Task.Delay(TimeSpan.FromSeconds(4.5));
        Assert.Equal("SESSION_EXPIRED", (string)await renewed.GetAsync(Url).Data(HttpStatusCode.Unauthorized));
    }

    [Fact]
    public async Task A_token_without_a_sid_has_no_session()
    {
        Assert.Equal("SESSION_INACTIVE", (string)await factory.Client(new()).GetAsync(Url).Data(HttpStatusCode.Unauthorized));
    }
}
