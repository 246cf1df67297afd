/*
 * Builds and runs the web host: registers the ABP modules from the host module, initializes them
 * on the built app, then adds the Excel helper and maps the app services as endpoints.
 */
using Jalrinix.SparePartManagement.Exports;
using Volo.Abp;

namespace Jalrinix.SparePartManagement;

public class Program
{
    public static async Task Main(string[] args)
    {
        var app = await BuildAsync(args);
        await app.RunAsync();
    }

    /// <summary>
    /// Boots the modules and maps every app service; the tests start the program through this too.
    /// </summary>
    public static async Task<WebApplication> BuildAsync(string[] args, IDictionary<string, string?>? settings = null)
    {
        // The content root is the folder of the app's assemblies rather than the working
        // directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (settings != null)
        {
            // These are added after the default sources, so they override any keys of the same
            // name.
            builder.Configuration.AddInMemoryCollection(settings);
        }

        var application = await builder.Services.AddApplicationAsync<SparePartManagementHttpApiHostModule>();
        var app = builder.Build();
        // Modules can only be initialized after Build, once the service provider exists.
        await application.InitializeAsync(app.Services);
        app.UseExcelHelper();
        app.MapAppServices();
        return app;
    }
}
