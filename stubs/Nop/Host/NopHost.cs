// Stand-in for the nopCommerce host program: it loads the plugins named by Plugins/*/plugin.json,
// registers their classes, keeps the store in an SQLite file, runs MVC with the plugins' views
// compiled at run time, and sends all outgoing HTTP to the stand-ins in this folder.
using System.Reflection;
using System.Text.Json;
using FluentMigrator;
using FluentValidation;
using FluentValidation.AspNetCore;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.StandIns;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Host;

/// <summary>
/// Builds and starts the stand-in host
/// </summary>
public static class NopHost
{
    /// <summary>
    /// Registers the host's services and the plugins' classes
    /// </summary>
    /// <param name="firstStart">Makes the store when the database is new</param>
    public static void AddNopHost(this WebApplicationBuilder builder, Func<IServiceProvider, Task> firstStart = null)
    {
        var services = builder.Services;
        var pluginAssemblies = LoadPlugins();

        services.AddHttpContextAccessor();
        var mvc = services.AddControllersWithViews().AddRazorRuntimeCompilation(options =>
            options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
        foreach (var assembly in pluginAssemblies.Append(typeof(NopHost).Assembly))
            mvc.AddApplicationPart(assembly);
        services.AddFluentValidationAutoValidation();

        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton(sp => new NopDataSettings { ConnectionString = $"Data Source={Path.Combine(AppDataPath(sp), "nop.db")}" });
        services.AddSingleton<INopFileProvider>(sp => new AppDataFileProvider(AppDataPath(sp)));
        services.AddScoped<NopDataConnection>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<ITaxPluginManager, TaxPluginManager>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<AdminModelFactory>();
        services.AddScoped<IBaseAdminModelFactory>(sp => sp.GetRequiredService<AdminModelFactory>());
        services.AddScoped<ITaxModelFactory>(sp => sp.GetRequiredService<AdminModelFactory>());
        services.AddScoped<StoreDataService>();
        foreach (var type in new[] { typeof(IAddressService), typeof(ICustomerService), typeof(ICountryService), typeof(IStateProvinceService),
            typeof(ICurrencyService), typeof(IProductService), typeof(IOrderService), typeof(IShoppingCartService), typeof(IOrderTotalCalculationService),
            typeof(IPaymentService), typeof(ITaxCategoryService), typeof(IPermissionService), typeof(IAttributeParser<Nop.Core.Domain.Orders.CheckoutAttribute, Nop.Core.Domain.Orders.CheckoutAttributeValue>) })
            services.AddScoped(type, sp => sp.GetRequiredService<StoreDataService>());

        //all outgoing HTTP goes to the stand-ins
        services.AddSingleton<StripeApiStandIn>();
        services.AddSingleton<LicenceServerStandIn>();
        services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(sp =>
        {
            var configuration = sp.GetRequiredService<IConfiguration>();
            return new StandInHttpHandler(sp.GetRequiredService<StripeApiStandIn>(), sp.GetRequiredService<LicenceServerStandIn>(),
                configuration["StandIns:StripeApiHost"] ?? "api.stripe.com", configuration["StandIns:LicenceServerHost"] ?? "vendor.example");
        }));

        //the plugins' classes, and the settings classes of the host and the plugins
        services.AddScoped<FixedRateTaxProvider>();
        foreach (var type in pluginAssemblies.Append(typeof(NopHost).Assembly).SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract))
        {
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
            if (typeof(ISettings).IsAssignableFrom(type))
                services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync(type).Result);
            if (typeof(IPlugin).IsAssignableFrom(type))
                services.AddScoped(type);
            if (typeof(INopStartup).IsAssignableFrom(type))
                ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, builder.Configuration);
            if (typeof(IRouteProvider).IsAssignableFrom(type))
                services.AddSingleton(typeof(IRouteProvider), type);
        }
        foreach (var assembly in pluginAssemblies)
            services.AddValidatorsFromAssembly(assembly);

        services.AddHostedService(sp => new StartupTask(sp, firstStart));
    }

    /// <summary>
    /// Maps the plugins' routes before the default ones
    /// </summary>
    public static void UseNopHost(this WebApplication app)
    {
        EngineContext.Current.ServiceProvider = app.Services;
        app.UseRouting();
        foreach (var routeProvider in app.Services.GetServices<IRouteProvider>().OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
        app.MapControllerRoute("default", "{controller=Host}/{action=Index}/{id?}");
    }

    /// <summary>
    /// Installs a plugin: its migrations, then its own install
    /// </summary>
    public static async Task InstallPluginAsync(IServiceProvider serviceProvider, string systemName)
    {
        var pluginService = serviceProvider.GetRequiredService<IPluginService>();
        // Installs at once, in the running process, whereas nopCommerce marks the plugin and
        // installs it when the application restarts. A plugin whose installed version is already
        // set is skipped.
        var plugin = (await pluginService.GetPluginsAsync<IPlugin>(false)).First(p => p.PluginDescriptor.SystemName == systemName);
        if (!string.IsNullOrEmpty(await pluginService.GetInstalledVersionAsync(plugin.PluginDescriptor)))
            return;
        NopMigrator.MigrateUp(serviceProvider.GetRequiredService<NopDataSettings>().ConnectionString, plugin.GetType().Assembly);
        await plugin.InstallAsync();
        await pluginService.SetInstalledVersionAsync(plugin.PluginDescriptor, plugin.PluginDescriptor.Version);
    }

    /// <summary>
    /// Uninstalls a plugin: its own uninstall, then its migrations down
    /// </summary>
    public static async Task UninstallPluginAsync(IServiceProvider serviceProvider, string systemName)
    {
        var pluginService = serviceProvider.GetRequiredService<IPluginService>();
        var plugin = (await pluginService.GetPluginsAsync<IPlugin>()).First(p => p.PluginDescriptor.SystemName == systemName);
        await plugin.UninstallAsync();
        if (plugin.GetType().Assembly != typeof(NopHost).Assembly)
            NopMigrator.MigrateDown(serviceProvider.GetRequiredService<NopDataSettings>().ConnectionString, plugin.GetType().Assembly);
        await pluginService.SetInstalledVersionAsync(plugin.PluginDescriptor, string.Empty);
    }

    /// <summary>
    /// Gets the folder of the database and the plugins' files
    /// </summary>
    public static string AppDataPath(IServiceProvider serviceProvider) =>
        serviceProvider.GetRequiredService<IConfiguration>()["Nop:AppDataPath"] ?? Path.Combine(AppContext.BaseDirectory, "App_Data");

    /// <summary>
    /// Loads the assemblies named by Plugins/*/plugin.json and keeps their descriptors
    /// </summary>
    private static List<Assembly> LoadPlugins()
    {
        var assemblies = new List<Assembly>();
        var descriptors = new List<PluginDescriptor> { new() { SystemName = FixedRateTaxProvider.SystemName, FriendlyName = "Fixed rate", Group = "Tax providers", Version = "1.00", PluginType = typeof(FixedRateTaxProvider) } };
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
            descriptor.PluginType = assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            descriptors.Add(descriptor);
            assemblies.Add(assembly);
        }
        PluginService.Descriptors = descriptors;
        return assemblies;
    }

    /// <summary>
    /// Makes the host's tables, the store on first start, and updates the plugins whose plugin.json version is above the installed one
    /// </summary>
    private class StartupTask(IServiceProvider serviceProvider, Func<IServiceProvider, Task> firstStart) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            EngineContext.Current.ServiceProvider = serviceProvider;
            var dataPath = AppDataPath(serviceProvider);
            Directory.CreateDirectory(dataPath);
            var isNew = !File.Exists(Path.Combine(dataPath, "nop.db"));
            NopMigrator.MigrateUp(serviceProvider.GetRequiredService<NopDataSettings>().ConnectionString, typeof(NopHost).Assembly);

            using var scope = serviceProvider.CreateScope();
            EngineContext.Current.Scope.Value = scope.ServiceProvider;
            if (isNew)
            {
                //the host's own resources
                await scope.ServiceProvider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Common.Select"] = "Select" });
                if (firstStart != null)
                    await firstStart(scope.ServiceProvider);
            }
            var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
            foreach (var plugin in await pluginService.GetPluginsAsync<IPlugin>())
            {
                var installed = await pluginService.GetInstalledVersionAsync(plugin.PluginDescriptor);
                if (decimal.Parse(plugin.PluginDescriptor.Version, System.Globalization.CultureInfo.InvariantCulture) > decimal.Parse(installed, System.Globalization.CultureInfo.InvariantCulture))
                {
                    await plugin.UpdateAsync(installed, plugin.PluginDescriptor.Version);
                    await pluginService.SetInstalledVersionAsync(plugin.PluginDescriptor, plugin.PluginDescriptor.Version);
                }
            }
            EngineContext.Current.Scope.Value = null;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>
/// The host's own tables
/// </summary>
[NopMigration("2020/01/01 00:00:00:0000000", "Nop base schema", MigrationProcessType.Installation)]
public class NopSchemaMigration : Migration
{
    public override void Up()
    {
        var tableFor = typeof(FluentMigratorExtensions).GetMethod(nameof(FluentMigratorExtensions.TableFor));
        foreach (var type in typeof(NopHost).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity)) && !type.IsAbstract))
            tableFor.MakeGenericMethod(type).Invoke(null, [Create]);
    }

    public override void Down()
    {
    }
}

/// <summary>
/// The current customer is the store's administrator
/// </summary>
public class WorkContext(IRepository<Customer> customerRepository, IRepository<CustomerRole> roleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository) : IWorkContext
{
    private Customer _customer;

    /// <summary>
    /// Always gives the first customer in the administrators role, cached for the scope, whatever
    /// the request. nopCommerce finds the current customer from the request's authentication or
    /// guest cookie.
    /// </summary>
    public async Task<Customer> GetCurrentCustomerAsync() => _customer ??= await (
        from customer in customerRepository.Table
        join mapping in mappingRepository.Table on customer.Id equals mapping.CustomerId
        join role in roleRepository.Table on mapping.CustomerRoleId equals role.Id
        where role.SystemName == NopCustomerDefaults.AdministratorsRoleName
        select customer).FirstOrDefaultAsync();
}

/// <summary>
/// The store's URL is the request's base URL
/// </summary>
public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
{
    public string GetStoreLocation()
    {
        var request = httpContextAccessor.HttpContext?.Request;
        return request == null ? "http://localhost/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
    }
}

/// <summary>
/// Maps "~/App_Data/..." to the host's data folder
/// </summary>
public class AppDataFileProvider(string appDataPath) : INopFileProvider
{
    public string MapPath(string path) => Path.Combine(appDataPath, path.Replace("~/App_Data/", string.Empty).TrimStart('~', '/'));
}

/// <summary>
/// The host's own tax provider: a fixed rate kept as a setting, so that a store always has one to hand over to
/// </summary>
public class FixedRateTaxProvider(ISettingService settingService) : BasePlugin, ITaxProvider
{
    public const string SystemName = "Tax.FixedRate";

    /// <summary>
    /// One rate from one setting applies to every product and tax category, while nopCommerce's
    /// fixed-rate provider keeps a rate for each tax category.
    /// </summary>
    public async Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest) =>
        new() { TaxRate = await settingService.GetSettingByKeyAsync<decimal>("fixedratetaxsettings.rate") };

    /// <summary>
    /// Gives an empty result with no total, rates or errors, unlike a real tax provider, which
    /// works out the cart's tax.
    /// </summary>
    public Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest) => Task.FromResult(new TaxTotalResult());
}
