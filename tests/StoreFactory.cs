/*
 * Hosts the app for tests through WebApplicationFactory. Each instance gets its own app-data
 * folder under the temp directory and so its own database. RunAsync runs code in a fresh DI scope
 * and publishes that scope on EngineContext.Current while the code runs, so services resolved
 * through the engine share it. SetSettingsAsync builds on RunAsync to change plugin settings.
 * Dispose removes the folder after the host shuts down.
 */
using MelveVo.Plugin.Tax.StripeTax;
using MelveVo.Plugin.Tax.StripeTax.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StripeTax.Tests;

/// <summary>
/// The example's store in the stand-in host, with a database of its own
/// </summary>
public class StoreFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Defaults to a new GUID folder per instance; init lets a second factory point to an existing
    /// folder, as the update test does.
    /// </summary>
    public string AppDataPath { get; init; } = Path.Combine(Path.GetTempPath(), "stripetax-tests", Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("Nop:AppDataPath", AppDataPath);

    /// <summary>
    /// Runs code in a scope of the host, as a request would
    /// </summary>
    public async Task<T> RunAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        // The engine scope is cleared in finally, even when the action throws.
        EngineContext.Current.Scope.Value = scope.ServiceProvider;
        try
        {
            return await action(scope.ServiceProvider);
        }
        finally
        {
            EngineContext.Current.Scope.Value = null;
        }
    }

    public Task RunAsync(Func<IServiceProvider, Task> action) => RunAsync(async services => { await action(services); return true; });

    /// <summary>
    /// Changes the plugin's settings
    /// </summary>
    public Task SetSettingsAsync(Action<StripeTaxProSettings> change) => RunAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<StripeTaxProSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        // Clears the caches so rates and totals cached under the old settings are not served after
        // the change.
        await services.GetRequiredService<StripeTaxManager>().ClearCachesAsync();
    });

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // A failure to delete the folder is swallowed, so disposal does not throw.
        try { Directory.Delete(AppDataPath, true); } catch (Exception) { }
    }
}
