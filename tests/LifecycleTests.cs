/*
 * Runs the plugin's install, uninstall and update through the host's admin endpoints. Each test
 * builds its own StoreFactory, so the changes it makes to the database and the app-data folder
 * stay inside that test. PostAsync sends a bodiless POST and parses the JSON reply. ReadAsync
 * opens a host scope and collects four values: the active tax provider name, the plugin settings,
 * one locale resource and the tax-code attribute of tax category 1. Tests compare those values
 * before and after a lifecycle step. A missing locale resource comes back as its own key, which is
 * how the tests tell a present resource from a removed one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LinqToDB.Data;
using MelveVo.Plugin.Tax.StripeTax;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Tax;

namespace StripeTax.Tests;

/// <summary>
/// Install, uninstall and update of the plugin (jobs 22-24), each on a store of its own
/// </summary>
public class LifecycleTests
{
    /// <summary>
    /// The body is parsed as JSON whatever the status code; response.Result is read inside the
    /// continuation, so the post has already finished by then.
    /// </summary>
    protected static Task<JsonElement> PostAsync(StoreFactory store, string url) =>
        store.CreateClient().PostAsync(url, null).ContinueWith(response => response.Result.Content.ReadFromJsonAsync<JsonElement>()).Unwrap();

    protected static Task<(string Active, StripeTaxProSettings Settings, string Resource, string TaxCode)> ReadAsync(StoreFactory store) => store.RunAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        // Tax category 1 is the one the uninstall test tags with a tax code, so its attribute
        // shows whether uninstall removed the plugin's generic attributes.
        var category = await services.GetRequiredService<ITaxCategoryService>().GetTaxCategoryByIdAsync(1);
        return ((await settingService.LoadSettingAsync<TaxSettings>()).ActiveTaxProviderSystemName,
            await settingService.LoadSettingAsync<StripeTaxProSettings>(),
            await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.StripeTax.Configuration"),
            await services.GetRequiredService<IGenericAttributeService>().GetAttributeAsync<string>(category, StripeTaxProDefaults.TaxCodeAttribute));
    });

    [Fact]
    public async Task Install_SettingsResourcesAndTheLogTable()
    {
        using var store = new StoreFactory();
        // Uninstalling first leaves the plugin not installed, so the install that follows runs its
        // whole install path on this store.
        await PostAsync(store, $"/Admin/Plugins/Uninstall?systemName={StripeTaxProDefaults.SystemName}");
        var plugins = await PostAsync(store, $"/Admin/Plugins/Install?systemName={StripeTaxProDefaults.SystemName}");

        // The install endpoint answers with the plugin list, in which this plugin must be flagged
        // as installed.
        Assert.Contains(plugins.EnumerateArray(), p => p.GetProperty("systemName").GetString() == StripeTaxProDefaults.SystemName && p.GetProperty("installed").GetBoolean());
        var (_, settings, resource, _) = await ReadAsync(store);
        // 100 is the settings version written at install; the update test lowers it to 90 to make
        // the plugin look older.
        Assert.Equal(100, settings.Version);
        Assert.Equal(StripeTaxProDefaults.DefaultShippingTaxCode, settings.ShippingTaxCode);
        // A value different from the key means the install added the resource.
        Assert.NotEqual("Plugins.ZENDATRA.StripeTax.Configuration", resource);
        // SQLite lists its tables in sqlite_master, so the query returns the table name only when
        // the log table was created.
        var table = await store.RunAsync(services => Task.FromResult(services.GetRequiredService<NopDataConnection>()
            .Execute<string>("select name from sqlite_master where name = @name", new DataParameter("name", "MelveVo_TaxTransactionLog"))));
        Assert.Equal("MelveVo_TaxTransactionLog", table);
    }

    [Fact]
    public async Task Uninstall_RemovesItsDataAndHandsTheProviderOver()
    {
        using var store = new StoreFactory();
        // Tags category 1 with a tax code before uninstalling, so the test can check that the
        // attribute goes away.
        await store.RunAsync(async services => await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(
            await services.GetRequiredService<ITaxCategoryService>().GetTaxCategoryByIdAsync(1), StripeTaxProDefaults.TaxCodeAttribute, "txcd_35010000"));

        await PostAsync(store, $"/Admin/Plugins/Uninstall?systemName={StripeTaxProDefaults.SystemName}");
        var (active, settings, resource, taxCode) = await ReadAsync(store);
        // Once the plugin is removed, the active tax provider is handed to Tax.FixedRate.
        Assert.Equal("Tax.FixedRate", active);
        // A null SecretKey shows the stored settings were deleted and LoadSettingAsync built fresh
        // defaults.
        Assert.Null(settings.SecretKey);
        Assert.Equal("Plugins.ZENDATRA.StripeTax.Configuration", resource);
        Assert.Null(taxCode);

        //with no other tax provider installed, the active one is cleared
        await PostAsync(store, $"/Admin/Plugins/Install?systemName={StripeTaxProDefaults.SystemName}");
        // Makes this plugin the active provider, so once Tax.FixedRate is also gone its uninstall
        // has no provider to hand over to.
        await PostAsync(store, $"/Admin/Tax/MarkAsPrimaryProvider?systemName={StripeTaxProDefaults.SystemName}");
        await PostAsync(store, "/Admin/Plugins/Uninstall?systemName=Tax.FixedRate");
        await PostAsync(store, $"/Admin/Plugins/Uninstall?systemName={StripeTaxProDefaults.SystemName}");
        Assert.True(string.IsNullOrEmpty((await ReadAsync(store)).Active));
    }

    [Fact]
    public async Task Update_RunsAtStartForANewerVersion()
    {
        using var store = new StoreFactory();
        await store.RunAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<StripeTaxProSettings>();
            // A stored version of 90 together with an installed version of "1.00" marks the plugin
            // as older than the running code.
            settings.Version = 90;
            await settingService.SaveSettingAsync(settings);
            // Deleting the resource lets the test see whether the update puts it back.
            await services.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync("Plugins.ZENDATRA.StripeTax.Configuration");
            var descriptor = PluginService.Descriptors.First(d => d.SystemName == StripeTaxProDefaults.SystemName);
            await services.GetRequiredService<IPluginService>().SetInstalledVersionAsync(descriptor, "1.00");
        });

        // A second factory on the same AppDataPath reuses this store's database and plugin data,
        // which acts as a restart.
        using var restarted = new StoreFactory { AppDataPath = store.AppDataPath };
        // CreateClient starts the host; the update is expected to have run during that start,
        // before any request is sent.
        restarted.CreateClient();
        var (_, updated, resource, _) = await ReadAsync(restarted);
        Assert.Equal(100, updated.Version);
        Assert.NotEqual("Plugins.ZENDATRA.StripeTax.Configuration", resource);
    }
}
