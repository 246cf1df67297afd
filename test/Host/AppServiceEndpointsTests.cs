/*
 * Starts the application's real HTTP server on a free loopback port before each test and stops it
 * after, then calls app services with POST requests to /api/app/{service}/{method}. Each JSON body
 * is keyed by the method's parameter names, such as "input" or "id". The one test checks the
 * status codes a caller sees: 200 on success, 400 for invalid input, 404 for a missing entity or
 * an unserved method, and 403 for a refused download token or an unknown room, with an
 * error.message in the body where one is read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrinix.SparePartManagement.Host;

public class AppServiceEndpointsTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture), IAsyncLifetime
{
    private HttpClient _client = null!;

    public async Task InitializeAsync()
    {
        // The configured URLs are cleared so that only the loopback address is bound; port 0 lets
        // the OS pick a free port, so runs on one machine do not clash.
        App.Urls.Clear();
        App.Urls.Add("http://127.0.0.1:0");
        await App.StartAsync();
        // Once started, the server lists the address it actually bound, with the real port in
        // place of 0, so the client's base address has to be read from here.
        var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _client = new HttpClient { BaseAddress = new Uri(address) };
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await App.StopAsync();
    }

    [Fact]
    public async Task Serves_app_services_by_name_with_named_parameters_and_error_statuses()
    {
        var created = await _client.PostAsJsonAsync("/api/app/suppliers/create", new { input = new { supplierName = "HTTP supplier" } });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The tag has a usage count but no name, so it fails validation and gives 400 instead of
        // creating a row.
        var nameless = await _client.PostAsJsonAsync("/api/app/tags/create", new { input = new { usageCount = 1 } });
        Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);

        var list = await _client.PostAsJsonAsync("/api/app/suppliers/getList", new { input = new { supplierName = "HTTP supplier" } });
        var page = await list.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        Assert.Equal("HTTP supplier", page.GetProperty("items")[0].GetProperty("supplierName").GetString());

        // The service and method are spelled here with a capital letter and the Async suffix,
        // unlike the other calls; with a random id the test expects 404 and a non-empty error
        // message.
        var missing = await _client.PostAsJsonAsync("/api/app/Suppliers/GetAsync", new { id = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.False(string.IsNullOrEmpty((await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("message").GetString()));

        // The token request has no body; its token then travels inside input as downloadToken, and
        // a wrong token gives 403.
        var token = (await (await _client.PostAsync("/api/app/suppliers/getDownloadToken", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        var file = await _client.PostAsJsonAsync("/api/app/suppliers/getListAsExcelFile", new { input = new { downloadToken = token } });
        Assert.Equal("Suppliers.xlsx", file.Content.Headers.ContentDisposition!.FileName);
        var refused = await _client.PostAsJsonAsync("/api/app/suppliers/getListAsExcelFile", new { input = new { downloadToken = "wrong" } });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        var room = Guid.NewGuid();
        // A random room id cannot exist, so the create is refused with 403 and a message that
        // quotes the id.
        var unknownRoom = await _client.PostAsJsonAsync("/api/app/storeCheckForms/create", new { input = new { roomId = room } });
        Assert.Equal(HttpStatusCode.Forbidden, unknownRoom.StatusCode);
        Assert.Equal($"库房{room}不存在！", (await unknownRoom.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("message").GetString());

        // CreateByNameAsync exists on the service (MasterDataTests calls it in-process), but over
        // HTTP this route gives 404.
        var notServed = await _client.PostAsJsonAsync("/api/app/suppliers/createByName", new { name = "x" });
        Assert.Equal(HttpStatusCode.NotFound, notServed.StatusCode);
    }
}
