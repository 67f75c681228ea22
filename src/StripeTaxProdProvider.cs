/*
 * Implements a nopCommerce tax provider that checks inputs and hands address resolution, request
 * building and Stripe calculation to StripeTaxManager. GetTaxRateAsync returns a zero rate when no
 * tax address is entered, then checks the license, then asks the manager for a rate.
 * GetTaxTotalAsync checks two caches before calling Stripe: the current request's
 * HttpContext.Items, keyed by store, customer and fee flag, and the static cache, keyed by
 * customer and a hash of the prepared request. All debug logging depends on showDebugInfo. The
 * plugin also adds admin menu entries and manages its settings and locale resources on install,
 * uninstall and update.
 */
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Logger;
using MelveVo.Plugin.Tax.StripeTax.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Framework.Menu;
using Stripe.Tax;
using System.Text;

namespace MelveVo.Plugin.Tax.StripeTax
{
    public class StripeTaxProdProvider : BasePlugin, ITaxProvider, IAdminMenuPlugin
    {
        #region Fields

        /// <summary>
        /// Read on every call: showDebugInfo turns all logging on or off, and
        /// GetTaxTotalAfterShippingMethodOnly and TaxTotalCacheTime steer how GetTaxTotalAsync
        /// behaves.
        /// </summary>
        protected readonly StripeTaxProSettings _stripeTaxSettings;
        /// <summary>
        /// Does the address lookup, request preparation, hashing and Stripe calls; this class only
        /// decides the order of those steps and what to return.
        /// </summary>
        protected readonly StripeTaxManager _stripeTaxManager;
        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly ILocalizationService _localizationService;
        protected readonly ILogger _logger;
        protected readonly IPermissionService _permissionService;
        protected readonly ISettingService _settingService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly ITaxPluginManager _taxPluginManager;
        protected readonly IWebHelper _webHelper;
        protected readonly TaxSettings _taxSettings;
        /// <summary>
        /// Used only by CheckLicenseAsync, for the license status and the expiry message.
        /// </summary>
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Ctor

        public StripeTaxProdProvider(
            StripeTaxProSettings stripeTaxSettings,
            StripeTaxManager stripeTaxManager,
            ZENDATRALogger zendatraLogger,
            IHttpContextAccessor httpContextAccessor,
            ILocalizationService localizationService,
            ILogger logger,
            IPermissionService permissionService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ITaxPluginManager taxPluginManager,
            IWebHelper webHelper,
            TaxSettings taxSettings,
            TestDataPlugin vsn)
        {
            _stripeTaxSettings = stripeTaxSettings;
            _stripeTaxManager = stripeTaxManager;
            _zendatraLogger = zendatraLogger;
            _httpContextAccessor = httpContextAccessor;
            _localizationService = localizationService;
            _logger = logger;
            _permissionService = permissionService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _taxPluginManager = taxPluginManager;
            _webHelper = webHelper;
            _taxSettings = taxSettings;

            _vsn = vsn;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="message">Message</param>
        protected async Task LogMessageAsync(string message)
        {
            // Returning here means no message is written, or even passed on, while debug info is
            // switched off.
            if (_stripeTaxSettings.showDebugInfo is false)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Log a message once per page request using the specified key to track duplicates
        /// </summary>
        /// <param name="key">Deduplication key</param>
        /// <param name="message">Message text</param>
        protected async Task LogOncePerRequestAsync(string key, string message)
        {
            if (_stripeTaxSettings.showDebugInfo is false)
                return;

            // Items lives for one HTTP request and is null when there is no HttpContext; in that
            // case nothing is deduplicated and every call logs.
            var currentPage = _httpContextAccessor.HttpContext?.Items;
            // TryAdd returns false when the key is already there, so only the first call with a
            // given key in a request writes its message.
            if (currentPage is not null && !currentPage.TryAdd(key, true))
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Check whether there is a valid license and return an error message if the license is invalid or expired
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// The task result contains the error message or null if the license is valid.
        /// </returns>
        protected async Task<string> CheckLicenseAsync()
        {
            LicenseStatus licenseStatus;

            // Any exception from the license lookup is turned into a returned message, so callers
            // get an error result instead of an exception.
            try
            {
                licenseStatus = await _vsn.GetLicenseStatusAsync();
            }
            catch (Exception e)
            {
                // The inner try keeps a failure while logging from hiding the original exception,
                // whose message is still returned.
                try
                {
                    await _logger.ErrorAsync(e.Message, e);
                }
                catch
                {
                    // ignored
                }
                return e.Message;
            }

            // Only Expired and TrialExpired block tax calculation; every other status returns
            // null, which callers treat as licensed.
            if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }

        /// <summary>
        /// Copies the total and merges its rate/amount pairs by rate. For example, pairs (8.25,
        /// 1.65) and (8.25, 0.83) become one entry, 8.25 → 2.48.
        /// </summary>
        protected static TaxTotalResult ToTaxTotalResult(StripeTaxTotal taxTotal)
        {
            var taxTotalResult = new TaxTotalResult { TaxTotal = taxTotal.TaxTotal };

            foreach (var (taxRate, taxAmount) in taxTotal.TaxRates)
            {
                if (taxTotalResult.TaxRates.ContainsKey(taxRate))
                    taxTotalResult.TaxRates[taxRate] += taxAmount;
                else
                    taxTotalResult.TaxRates.Add(taxRate, taxAmount);
            }

            return taxTotalResult;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Gets tax rate
        /// </summary>
        /// <param name="taxRateRequest">Tax rate request</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the tax rate
        /// </returns>
        public async Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest)
        {
            // A null request or a null customer produces an error result rather than an exception.
            if (taxRateRequest?.Customer is null)
                return new TaxRateResult { Errors = new List<string> { "Valid customer information is required" } };

            // The resolved address context decides whether Stripe is asked at all.
            var taxAddressContext = await _stripeTaxManager.GetTaxAddressContextAsync(taxRateRequest.Customer, taxRateRequest.CurrentStoreId);
            var taxAddress = taxAddressContext.TaxAddress;

            // With no valid tax address, the rate is zero rather than an error, so pricing can go
            // on. The log key holds the customer id, so this method can run many times in one
            // request and still log only once for each customer.
            if (!taxAddressContext.IsTaxAddressEntered)
            {
                var logKey = $"TaxAddress.Removed.{taxRateRequest.Customer.Id}";
                var logMessage = $"Tax address removed - customer({taxRateRequest.Customer.Id}) has not entered a valid tax address, RequiresShipping: {taxAddressContext.RequiresShipping}, " +
                    $"PickupPointSelected: {taxAddressContext.PickupPointSelected}, AddressSource: {taxAddressContext.AddressSource}, TaxAddressId: {taxAddress?.Id}, CountryId: {taxAddress?.CountryId}, Zip: {taxAddress?.ZipPostalCode}";

                await LogOncePerRequestAsync(logKey, logMessage + " Re-estimate tax by revalidating on next order placement or fallback to default NopCommerce tax provider.");
                return new TaxRateResult { TaxRate = decimal.Zero };
            }

            // The license is checked only after the address check, so customers without an address
            // get a zero rate even when the license is invalid.
            var license = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(license)) 
                return new TaxRateResult { Errors = new List<string>{ license } };

            // The manager returns a rate together with an error string; a non-empty error takes
            // priority over the rate below.
            var (taxRate, error) = await _stripeTaxManager.GetTaxRateAsync(taxRateRequest, taxAddressContext);

            // Tested here as well as inside LogMessageAsync, so the long message string is built
            // only when debugging is on.
            if (_stripeTaxSettings.showDebugInfo is true)
                await LogMessageAsync($"Tax address removed - customer({taxRateRequest.Customer.Id}) - Product({taxRateRequest.Product?.Id}) - TaxCategoryId: {taxRateRequest.TaxCategoryId}, AddressSource: {taxAddressContext.AddressSource}{Environment.NewLine}" +
                    $"Shipping to address: {taxAddress.Address1}, {taxAddress.City}, {taxAddress.ZipPostalCode}, {taxAddress.StateProvinceId}, CountryId: {taxAddress.CountryId}{Environment.NewLine}" +
                    $"Calculated tax rate: {taxRate}, Exceptions: {error}");

            if (!string.IsNullOrEmpty(error))
                return new TaxRateResult { Errors = new List<string> { error } };

            return new TaxRateResult { TaxRate = taxRate };
        }

        /// <summary>
        /// Gets tax total
        /// </summary>
        /// <param name="taxTotalRequest">Tax total request</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the tax total
        /// </returns>
        public async Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest)
        {
            // Same guard as in GetTaxRateAsync: a missing customer gives an error result.
            if (taxTotalRequest?.Customer is null)
                return new TaxTotalResult { Errors = new List<string> { "Valid customer information is required" } };

            // Includes the payment-fee flag, so totals with and without the fee are stored apart
            // within a request. For example, store 1, customer 42 and fee true give "1-42-True".
            var currentPageKey = $"{taxTotalRequest.StoreId}-{taxTotalRequest.Customer.Id}-{taxTotalRequest.UsePaymentMethodAdditionalFee}";

            // Check if we have a valid calculation from this page request
            var currentPage = _httpContextAccessor.HttpContext?.Items;
            // A StripeTaxTotal already stored for this key in this request is reused without the
            // license check or a Stripe call; the type pattern ignores any other value stored
            // under the same key.
            if (currentPage is not null && currentPage.TryGetValue(currentPageKey, out var cachedItem) && cachedItem is StripeTaxTotal cachedTaxTotal)
                return ToTaxTotalResult(cachedTaxTotal);

            var license = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(license))
                return new TaxTotalResult { Errors = new List<string> { license } };

            // The context supplies the tax address plus checkout flags (shipping required,
            // shipping method, pickup point, whether checkout data is complete).
            var taxTotalContext = await _stripeTaxManager.PrepareTaxTotalContextAsync(taxTotalRequest);
            var taxAddress = taxTotalContext.TaxAddress;

            // Verify that the user has entered a valid tax address
            if (!taxTotalContext.IsTaxAddressEntered)
            {
                await LogMessageAsync($"Customer({taxTotalRequest.Customer.Id}) has not entered a valid tax address, RequiresShipping: {taxTotalContext.RequiresShipping}, " +
                    $"PickupPointSelected: {taxTotalContext.PickupPointSelected}, AddressSource: {taxTotalContext.AddressSource}, TaxAddressId: {taxAddress?.Id}, CountryId: {taxAddress?.CountryId}, Zip: {taxAddress?.ZipPostalCode}");

                // This empty total is not stored in Items, so a later call in the same request
                // checks the address again.
                return ToTaxTotalResult(new StripeTaxTotal());
            }

            // When the manager rejects the address, tax is zero and that zero is stored for the
            // rest of the request.
            if (await _stripeTaxManager.IsAddressAllowedAsync(taxAddress) is false)
            {
                var taxTotal = new StripeTaxTotal();

                await LogMessageAsync($"Customer({taxTotalRequest.Customer.Id}) shipping address not allowed, StateProvinceId:{taxAddress.StateProvinceId}, CountryId: {taxAddress.CountryId})");

                currentPage?.TryAdd(currentPageKey, taxTotal);

                return ToTaxTotalResult(taxTotal);
            }

            // Return zero (0) tax total if checkout is not complete and GetTaxTotalAfterShippingMethodOnly is enabled
            if (_stripeTaxSettings.GetTaxTotalAfterShippingMethodOnly && !taxTotalContext.IsCheckoutDataComplete) 
            {
                // Zero tax is returned until checkout data is complete. It is stored in Items, so
                // repeat calls in the same request return early at the per-request check.
                var taxTotal = new StripeTaxTotal();

                await LogMessageAsync($"Customer({taxTotalRequest.Customer.Id}) retrieved 0 (zero) tax total ahead of checkout payment step, subsequent calculations will use the entered tax addresss, " +
                    $"RequiresShipping: {taxTotalContext.RequiresShipping}, ShippingMethodSelected: {taxTotalContext.ShippingMethodSelected}, PickupPointSelected: {taxTotalContext.PickupPointSelected}");

                currentPage?.TryAdd(currentPageKey, taxTotal);

                return ToTaxTotalResult(taxTotal);
            }

            // Preparation can fail and return null options with an error; the hash is then empty
            // and both caching and the Stripe call are skipped.
            var (taxCalcRequestOptions, error) = await _stripeTaxManager.PrepareTaxTotalOptionsAsync(taxTotalRequest, taxTotalContext);
            var requestHash = taxCalcRequestOptions is not null ? _stripeTaxManager.GetRequestHash(taxCalcRequestOptions) : string.Empty;
            // The key combines the customer id with a hash of the prepared options, so any change
            // in the request gives a new key, while an identical request can reuse a stored
            // result.
            var requestCacheKey = _staticCacheManager.PrepareKeyForDefaultCache
                (StripeTaxProDefaults.TaxTotalCacheKey, taxTotalRequest.Customer.Id, requestHash);
            // Caching needs prepared options and a positive TaxTotalCacheTime; a value of 0 turns
            // it off (install sets 60).
            var cacheResults = taxCalcRequestOptions is not null && _stripeTaxSettings.TaxTotalCacheTime > 0;

            // Replaces the default lifetime of the cache key with the configured one.
            if (cacheResults)
                requestCacheKey.CacheTime = _stripeTaxSettings.TaxTotalCacheTime;

            // Check if there is a cached calculation request from this customer
            if (cacheResults && await _staticCacheManager.GetAsync<StripeTaxTotal>(requestCacheKey) is { } cachedCalculation)
            {
                await LogMessageAsync($"Customer({taxTotalRequest.Customer.Id}) retrieved cached results from the following hash: {requestHash.Substring(0, 12)}, TaxTotal: {cachedCalculation.TaxTotal}");

                // Also stored per request, so later calls in the same request return at the Items
                // check without touching the static cache.
                currentPage?.TryAdd(currentPageKey, cachedCalculation);

                return ToTaxTotalResult(cachedCalculation);
            }

            // Stays null when there are no options, which sends control to the error branch below.
            StripeTaxTotal calculatedTaxTotal = null;

            if (taxCalcRequestOptions is not null)
                (calculatedTaxTotal, error) = await _stripeTaxManager.CreateTaxTotalCalculationAsync(taxCalcRequestOptions);

            var taxTotalResult = default(TaxTotalResult);

            // Success needs an empty error and a non-null total. Only successes are written to
            // either cache, so a failed calculation is tried again on the next call.
            if (string.IsNullOrEmpty(error) && calculatedTaxTotal is not null)
            {
                taxTotalResult = ToTaxTotalResult(calculatedTaxTotal);

                if (cacheResults)
                    await _staticCacheManager.SetAsync(requestCacheKey, calculatedTaxTotal);

                currentPage?.TryAdd(currentPageKey, calculatedTaxTotal);
            }
            else
            {
                // Cleared so the debug log below shows no calculation id for a failed attempt.
                calculatedTaxTotal = null;
                taxTotalResult = new TaxTotalResult();
                // Gives fallback text when there is no error message, for example when the options
                // are null and no error came back.
                taxTotalResult.Errors.Add(error ?? "Missing calculation request");
            }

            // Writes one summary entry for a fresh calculation; the hash is cut to its first 12
            // characters when it is at least that long.
            if (_stripeTaxSettings.showDebugInfo)
            {
                var msg = new StringBuilder();

                msg.AppendLine($"Customer({taxTotalRequest.Customer.Id}) retrieved new results for StoreId({taxTotalRequest.StoreId}), UsePaymentMethodAdditionalFee({taxTotalRequest.UsePaymentMethodAdditionalFee}), RequestHash:{(requestHash.Length >= 12 ? requestHash.Substring(0, 12) : requestHash)}");
                msg.AppendLine($"Taxing shipping to address: {taxAddress.Address1}, {taxAddress.City}, {taxAddress.ZipPostalCode}, StateProvinceId:{taxAddress.StateProvinceId}, CountryId: {taxAddress.CountryId}");
                msg.AppendLine($"The following CalculationId was created via admin console: {calculatedTaxTotal?.CalculationId}, TotalTax: {taxTotalResult.TaxTotal}");

                foreach (var rate in taxTotalResult.TaxRates)
                    msg.AppendLine($"TaxRate: {rate.Key} - Tax: {rate.Value}");

                foreach (var e in taxTotalResult.Errors)
                    msg.AppendLine($"Errors occured during request: {e}");

                await LogMessageAsync(msg.ToString());
            }

            return taxTotalResult;
        }

        /// <summary>
        /// Gets a route for provider configuration
        /// </summary>
        /// <returns>Route name</returns>
        public override string GetConfigurationPageUrl()
        {
            // Builds the address from the store location plus a relative admin path; it points at
            // the tax-exempt category list, not at the Configure page added to the menu.
            return $"{_webHelper.GetStoreLocation()}Admin/TaxExemptCategory/List";
        }

        /// <summary>
        /// Manage site map
        /// </summary>
        /// <param name="rootNode">Root node</param>
        public async Task ManageSiteMapAsync(SiteMapNode rootNode)
        {
            // With no root node there is nothing to attach to, so the menu stays unchanged.
            if (rootNode is null)
                return;

            // Only users with the ManageTaxSettings permission see this plugin's menu entries.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return;

            // The entry goes under the existing "Configuration" node; if there is none, a "Third
            // party plugins" node is created and added to the root instead.
            var menuItem = rootNode.ChildNodes.FirstOrDefault(node => node.SystemName == "Configuration");

            if (menuItem is null)
            {
                menuItem = new SiteMapNode
                {
                    Visible = true,
                    SystemName = "Third party plugins",
                    Title = "Third party plugins",
                    IconClass = "far fa-dot-circle",
                    RouteValues = new RouteValueDictionary { { "area", null } }
                };
                rootNode.ChildNodes.Add(menuItem);
            }

            var childMenuItem = new SiteMapNode
            {
                Visible = true,
                SystemName = "Stripe Professional Tax",
                Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.StripeTax.ManageTemplates.Label"),
                IconClass = "far fa-dot-circle",
                RouteValues = new RouteValueDictionary { { "area", null } }
            };
            menuItem.ChildNodes.Add(childMenuItem);

            // Sorting by title puts the new entry in alphabetical order among its siblings;
            // childMenuItem remains the same object inside the new list.
            menuItem.ChildNodes = menuItem.ChildNodes.OrderBy(node => node.Title).ToList();
            // The node's own child list, so adding to it below changes the menu that was just
            // sorted.
            var childMenuItemItems = childMenuItem.ChildNodes;

            var configMenuItem = new SiteMapNode
            {
                Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.StripeTax.Configuration"),
                Url = "Admin/StripeTax/Configure",
                Visible = true,
                SystemName = "StripeTax.Configuration",
                IconClass = "far fa-circle",
                RouteValues = new RouteValueDictionary { { "area", null } }
            };
            // The configuration page is the only child of the plugin's menu node.
            childMenuItemItems.Add(configMenuItem);
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            //settings
            await _settingService.SaveSettingAsync(new StripeTaxProSettings
            {
                SecretKey = string.Empty,
                EnableLogging = true,
                CreateTransactions = true,
                TaxOriginAddressType = TaxOriginAddressType.StripeHeadOffice,
                DefaultTaxCode = string.Empty,
                ShippingTaxCode = StripeTaxProDefaults.DefaultShippingTaxCode,
                PaymentFeeTaxCode = string.Empty,
                GetTaxRateByAddressOnly = true,
                TaxRateByAddressCacheTime = 8 * 60,
                GetTaxTotalAfterShippingMethodOnly = true,
                TaxTotalCacheTime = 1 * 60,
                AllowCountryCodes = string.Empty,
                AllowStateProvinceCodes = string.Empty,
                DenyStateProvinceCodes = string.Empty,
                SerialNumber = string.Empty,
                showDebugInfo = false,
                Version = PluginLog.ReleaseVersion
            });

            //locales
            await InstallLocaleResources.InstallAsync();
            // Settings with their defaults and the locale resources are saved before the base
            // install runs.
            await base.InstallAsync();
        }

        /// <summary>
        /// Removes attributes and caches first, then hands the active tax provider to another
        /// plugin, then deletes settings and locale resources, with the base uninstall last.
        /// </summary>
        public override async Task UninstallAsync()
        {
            //data
            await _stripeTaxManager.DeleteAttributesAsync();
            await _stripeTaxManager.ClearCachesAsync(true);          

            //settings
            IList<ITaxProvider> taxProviders = await _taxPluginManager.LoadAllPluginsAsync();
            // Chooses the first loaded provider whose system name is not this plugin's. If there
            // is none, null is saved and no tax provider stays active.
            var taxProvider = taxProviders.FirstOrDefault(taxProvider => !taxProvider.PluginDescriptor.SystemName.Equals(StripeTaxProDefaults.SystemName));

            _taxSettings.ActiveTaxProviderSystemName = taxProvider?.PluginDescriptor.SystemName;

            // Saved before this plugin's own settings are deleted, so the store does not keep
            // pointing at the removed provider.
            await _settingService.SaveSettingAsync(_taxSettings);

            await _settingService.DeleteSettingAsync<StripeTaxProSettings>();

            await InstallLocaleResources.UnInstallAsync("MelveVo.StripeTax");

            await base.UninstallAsync();
        }

        /// <summary>
        /// Only raises the stored Version when it is lower than the release version, never lowers
        /// it, and updates the locale resources on every call.
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var stripeTaxSettings = await _settingService.LoadSettingAsync<StripeTaxProSettings>();

            if (stripeTaxSettings.Version < PluginLog.ReleaseVersion)
            {
                stripeTaxSettings.Version = PluginLog.ReleaseVersion;
                await _settingService.SaveSettingAsync(stripeTaxSettings);
            }

            await InstallLocaleResources.UpdateAsync();
        }

        #endregion
    }
}
