/*
 * Walks card templates through the draft, published and archived states, and saves the password
 * policy under two roles. The policy test reads the default before saving, so the order of its
 * calls matters.
 */
using System.Net;

namespace GALREVAN.SLibrary.Api.IntegrationTests;

/// <summary>Card templates and the password policy.</summary>
public class SettingsTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Templates_move_through_draft_published_and_archived()
    {
        const string url = "/v1/card-templates";
        var client = factory.Client();
        var first = (string)(await client.Post(url, new { name = "Blue", title = "THẺ BẠN ĐỌC" }).Data())["id"];
        var second = (string)(await client.Post(url, new { name = "Red", title = "THẺ BẠN ĐỌC" }).Data())["id"];
        Assert.Equal("Draft", (string)(await client.Put($"{url}/{first}", new { name = "Blue 2", title = "THẺ" }).Data())["status"]);

        await client.PostAsync($"{url}/{first}/publish", null).Data();
        Assert.Equal("Published", (string)(await client.PostAsync($"{url}/{second}/publish", null).Data())["status"]);
        // Publishing the second template returns the first to Draft, so only one template is
        // published at a time.
        Assert.Equal("Draft", (string)(await client.GetAsync($"{url}/{first}").Data())["status"]);

        Assert.Equal("Draft", (string)(await client.PostAsync($"{url}/{second}/unpublish", null).Data())["status"]);
        // Only a published template can be unpublished.
        Assert.Equal("CardTemplateNotPublished", await client.PostAsync($"{url}/{second}/unpublish", null).Refusal());

        await client.PostAsync($"{url}/{second}/archive", null).Data();
        Assert.Equal("CardTemplateArchived", await client.PostAsync($"{url}/{second}/publish", null).Refusal());
        // An archived template can be neither published nor edited.
        Assert.Equal("CardTemplateArchived", await client.Put($"{url}/{second}", new { name = "x" }).Refusal());
        // Archived templates still appear in the list.
        Assert.Equal(2, (await client.GetAsync(url).Data()).AsArray().Count);
    }

    [Fact]
    public async Task The_password_policy_is_saved_by_administrators_only()
    {
        const string url = "/v1/password-policy";
        Assert.Equal(8, (int)(await factory.Client().GetAsync(url).Data())["minLength"]);

        // The role QTHT1 may save the policy, while Librarian is forbidden.
        await factory.Client(new() { ["role"] = "QTHT1" }).Post(url, new { minLength = 12, requireDigit = false }).Data();
        await factory.Client(new() { ["role"] = "Librarian" }).Post(url, new { minLength = 4 }).Check(HttpStatusCode.Forbidden);

        var policy = await factory.Client().GetAsync(url).Data();
        Assert.Equal(12, (int)policy["minLength"]);
        Assert.False((bool)policy["requireDigit"]);
    }
}
