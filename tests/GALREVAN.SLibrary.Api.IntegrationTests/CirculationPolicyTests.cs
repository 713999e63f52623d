/*
 * Creates two circulation policies, then reads, updates, searches and deletes one of them,
 * checking that each change shows through the API.
 */
namespace GALREVAN.SLibrary.Api.IntegrationTests;

public class CirculationPolicyTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private const string Url = "/v1/circulation-policies";

    [Fact]
    public async Task Policies_are_created_read_updated_listed_and_deleted()
    {
        var client = factory.Client();
        var standard = await client.Post(Url, new { name = "Standard", loanDays = 14, maxRenewals = 2, renewalDays = 7 }).Data();
        await client.Post(Url, new { name = "Short loan", loanDays = 3, maxRenewals = 0, renewalDays = 0 }).Data();
        var id = (string)standard["id"];

        Assert.Equal(14, (int)(await client.GetAsync($"{Url}/{id}").Data())["loanDays"]);
        await client.Put($"{Url}/{id}", new { name = "Standard", loanDays = 21, maxRenewals = 3, renewalDays = 7 }).Data();

        // The lower-case fragment matches only the Standard policy, and the page shows its updated
        // 21 loan days.
        var page = await client.GetAsync($"{Url}?keyword=stand").Data();
        Assert.Equal(1, (int)page["totalRecords"]);
        Assert.Equal(21, (int)page["content"][0]["loanDays"]);

        await client.DeleteAsync($"{Url}/{id}").Data();
        Assert.Equal("CirculationPolicyNotFound", await client.GetAsync($"{Url}/{id}").Refusal());
        // Only the short-loan policy remains after the delete.
        Assert.Equal(1, (int)(await client.GetAsync(Url).Data())["totalRecords"]);
    }
}
