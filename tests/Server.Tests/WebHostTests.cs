using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Timelines;
using Server.Shell;
using Xunit;

// The cipher key and the application log are static: the hosts and containers of the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The endpoints of the program's own host, over the seed of the stand-in database.
/// </summary>
public class WebHostTests : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();

    public void Dispose() => _factory.Dispose();

    private HttpClient Client(string user = null)
    {
        var client = _factory.CreateClient();
        if (user != null)
        {
            client.DefaultRequestHeaders.Add("X-User", user);
        }

        return client;
    }

    private Task<HttpResponseMessage> SendAsync(string user, string requestName, object request) =>
        Client(user).PostAsJsonAsync($"ui-api/requests/{requestName}", request);

    private async Task<object> LatestColorAsync(string timelineKey, int entityId)
    {
        var timeline = await _factory.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(timelineKey, default);
        return timeline.Changes.Last(change => change.EntityId == entityId).Values["color"]?.ToString();
    }

    [Fact]
    public async Task Get_setup_answers_the_stored_file_to_whom_may_create_setups_only()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Client("ann@example.com").GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Client("ann@example.com").GetAsync("ui-api/setup/checkUser?clientUsername=bob@example.com")).StatusCode);
        Assert.Contains("\"url\":\"http://127.0.0.1:5000\"", await Client("admin@example.com").GetStringAsync("ui-api/setup"));
    }

    [Theory]
    [InlineData("ann@example.com", "Valid")]
    [InlineData("Carol@example.com", "Locked")]
    [InlineData("nobody@example.com", "Invalid")]
    [InlineData("", "Invalid")]
    public async Task CheckUser_tells_valid_locked_and_unknown_users(string username, string status)
    {
        Assert.Equal($"\"{status}\"", await Client("admin@example.com").GetStringAsync($"ui-api/setup/checkUser?clientUsername={username}"));
    }

    [Fact]
    public async Task Post_setup_stores_the_file_and_gives_it_back_as_an_attachment()
    {
        var client = Client("admin@example.com");

        var response = await client.PostAsJsonAsync("ui-api/setup", new
        {
            dataFolderOption = "custom", dataFolder = "D:\\Data", serverUrl = " http://server ", sendAsFollowingUser = true, clientUsername = "ann@example.com"
        });

        Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
        var file = await response.Content.ReadAsStringAsync();
        Assert.Contains("\"dataDir\": \"D:\\\\Data\"", file);
        Assert.Contains("\"url\": \"http://server\"", file);
        Assert.DoesNotContain("password", file);
        Assert.Contains("\"username\":\"ann@example.com\"", await client.GetStringAsync("ui-api/setup"));
    }

    [Fact]
    public async Task A_tags_colour_is_changed_in_the_users_timeline_and_an_unknown_tag_is_not_found()
    {
        var response = await SendAsync("admin@example.com", "ChangeTagColorRequest", new { groupId = 1, newColor = "#00ff00" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("#00ff00", await LatestColorAsync("admin-tags", 1));
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync("admin@example.com", "ChangeTagColorRequest", new { groupId = 3, newColor = "#00ff00" })).StatusCode);
    }

    [Fact]
    public async Task A_tag_combinations_colour_is_changed_for_a_visible_user_only()
    {
        var response = await SendAsync("ann@example.com", "ChangeTagCombinationColorRequest", new { groupListId = 12, newColor = "#0000ff", userId = 3 });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("#0000ff", await LatestColorAsync("bob-tags", 12));
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync("ann@example.com", "ChangeTagCombinationColorRequest", new { groupListId = 3, newColor = "#0000ff", userId = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync("admin@example.com", "ChangeTagCombinationColorRequest", new { groupListId = 1, newColor = "#0000ff" })).StatusCode);
    }

    [Fact]
    public async Task An_anonymous_request_is_refused_and_an_unknown_request_is_not_found()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(null, "ChangeTagColorRequest", new { groupId = 1, newColor = "#00ff00" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync("admin@example.com", "NoSuchRequest", new { })).StatusCode);
    }
}
