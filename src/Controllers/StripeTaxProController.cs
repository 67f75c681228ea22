/*
 * Provides the admin configuration page for a Stripe Tax provider plugin, along with the small
 * endpoints that page calls. Every full page render goes through ConfigureViewAsync, which builds
 * a ConfigurationModel from the stored settings, the license state, per-admin panel visibility and
 * the Stripe tax code list, then returns the Configure view. The three POST handlers share the
 * Configure action name and are told apart by which submit button was pressed: save,
 * check-connection or test-tax. Each handler checks tax-settings permission, does its work and
 * then re-renders through ConfigureViewAsync. The injected settings object is changed in place and
 * then saved. Separate actions return the log grid as JSON, download or clear the log file, return
 * origin-address warnings and extend the trial.
 */
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Logger;
using MelveVo.Plugin.Tax.StripeTax.Models.Configuration;
using MelveVo.Plugin.Tax.StripeTax.Models.Log;
using MelveVo.Plugin.Tax.StripeTax.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Stripe;
using Stripe.Tax;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Tax.StripeTax.Controllers;

public class StripeTaxProController : BaseAdminController
{
    #region Fields

    protected readonly StripeTaxManager _stripeTaxManager;
    /// <summary>
    /// A shared settings instance that the save handler changes in place and persists, so its
    /// values are read again by every later render.
    /// </summary>
    protected readonly StripeTaxProSettings _stripeTaxSettings;
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IBaseAdminModelFactory _baseAdminModelFactory;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IPermissionService _permissionService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITaxPluginManager _taxPluginManager;
    protected readonly IWorkContext _workContext;
    protected readonly TestDataPlugin _vsn;
    protected readonly TaxTransactionLogService _taxTransactionLogService;
    protected readonly ICustomerService _customerService;

    #endregion

    #region Ctor

    public StripeTaxProController(StripeTaxManager stripeTaxManager,
        StripeTaxProSettings stripeTaxSettings,
        ZENDATRALogger zendatraLogger,
        IBaseAdminModelFactory baseAdminModelFactory,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ITaxPluginManager taxPluginManager,
        IWorkContext workContext,
        TestDataPlugin vsn,
        TaxTransactionLogService taxTransactionLogService,
        ICustomerService customerService)
    {
        _stripeTaxManager = stripeTaxManager;
        _stripeTaxSettings = stripeTaxSettings;
        _zendatraLogger = zendatraLogger;
        _baseAdminModelFactory = baseAdminModelFactory;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _permissionService = permissionService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _taxPluginManager = taxPluginManager;
        _workContext = workContext;
        _vsn = vsn;
        _taxTransactionLogService = taxTransactionLogService;
        _customerService = customerService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Shows the license message as an HTML-encoded error notification on the next page. Nothing is
    /// shown when the message is null or empty.
    /// </summary>
    protected async Task NotifyAboutLicenceAsync()
    {
        var message = await _vsn.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message, true);
    }

    /// <summary>
    /// Writes to the plugin log only while showDebugInfo is on; otherwise the message is dropped.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        if (_stripeTaxSettings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, trims the parts, drops empty parts and duplicates,
    /// and upper-cases each code. For example " us; ca,us de" becomes "US,CA,DE". Null or blank
    /// input becomes an empty string.
    /// </summary>
    protected static string NormalizeCodes(string value)
    {
        var codes = (value ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(code => code.ToUpperInvariant())
            .Distinct();

        return string.Join(',', codes);
    }

    /// <summary>
    /// The first entry has an empty value, which stands for no code chosen. This matches the save
    /// handler, which stores a blank code as an empty string. The other entries show "Name (Id)"
    /// and post the id.
    /// </summary>
    protected static IList<SelectListItem> PrepareTaxCodeItems(IList<StripeTaxCodeInfo> taxCodes, string defaultText)
    {
        var items = new List<SelectListItem>
        {
            new SelectListItem
            {
                Text = defaultText,
                Value = string.Empty
            }
        };

        items.AddRange(taxCodes.Select(taxCode => new SelectListItem
        {
            Text = $"{taxCode.Name} ({taxCode.Id})",
            Value = taxCode.Id
        }));

        return items;
    }

    /// <summary>
    /// Returns an empty string when the manager reports no origin-address problem. Otherwise it
    /// joins a localized reason and a localized fix hint, and the hint carries a link to the page
    /// where that address is edited.
    /// </summary>
    protected async Task<string> PrepareTaxOriginAddressWarningAsync()
    {
        var issue = await _stripeTaxManager.GetOriginAddressIssueAsync();
        if (string.IsNullOrEmpty(issue))
            return string.Empty;

        var addressName = await _localizationService
            .GetLocalizedEnumAsync(_stripeTaxSettings.TaxOriginAddressType);
        var fixResource = string.Empty;
        var settingsUrl = string.Empty;
        // The shipping-origin type is fixed in the shipping settings, and every other type points
        // to the companies page, so the link follows the chosen origin type.
        if (_stripeTaxSettings.TaxOriginAddressType == TaxOriginAddressType.ShippingOrigin)
        {
            settingsUrl = Url.Action("ShippingSettings", "Setting");
            fixResource = "Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.FixStoreAddress";
        }
        else
        {
            settingsUrl = Url.Action("Companies", "MelveVoCompanies");
            fixResource = "Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.FixCompanyAddress";
        }

        // The issue string returned by the manager becomes the last part of the resource key. The
        // reason text gets the localized address-type name as its {0} argument.
        var reasonResource = await _localizationService
            .GetResourceAsync($"Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.{issue}");
        var reason = string.Format(reasonResource, addressName);
        var fixText = string.Format(await _localizationService.GetResourceAsync(fixResource), settingsUrl);

        return $"{reason} {fixText}";
    }

    /// <summary>
    /// Builds the page from stored settings, not from the posted form. Only the test address and
    /// test result passed in here survive a re-render; other posted fields show their saved values.
    /// </summary>
    protected async Task<IActionResult> ConfigureViewAsync(AddressModel testAddress = null, string testTaxResult = null)
    {
        // Runs on every render, before any localized text below is looked up.
        await InstallLocaleResources.UpdateAsync();

        var customer = await _workContext.GetCurrentCustomerAsync();
        var model = new ConfigurationModel
        {
            ApiVersion = StripeConfiguration.ApiVersion,
            SecretKey = _stripeTaxSettings.SecretKey,
            EnableLogging = _stripeTaxSettings.EnableLogging,
            CreateTransactions = _stripeTaxSettings.CreateTransactions,
            TaxOriginAddressTypeId = (int)_stripeTaxSettings.TaxOriginAddressType,
            DefaultTaxCode = _stripeTaxSettings.DefaultTaxCode,
            ShippingTaxCode = _stripeTaxSettings.ShippingTaxCode,
            PaymentFeeTaxCode = _stripeTaxSettings.PaymentFeeTaxCode,
            GetTaxRateByAddressOnly = _stripeTaxSettings.GetTaxRateByAddressOnly,
            TaxRateByAddressCacheTime = _stripeTaxSettings.TaxRateByAddressCacheTime,
            GetTaxTotalAfterShippingMethodOnly = _stripeTaxSettings.GetTaxTotalAfterShippingMethodOnly,
            TaxTotalCacheTime = _stripeTaxSettings.TaxTotalCacheTime,
            AllowCountryCodes = _stripeTaxSettings.AllowCountryCodes,
            AllowStateProvinceCodes = _stripeTaxSettings.AllowStateProvinceCodes,
            DenyStateProvinceCodes = _stripeTaxSettings.DenyStateProvinceCodes,
            TestTaxResult = testTaxResult,
            showDebugInfo = _stripeTaxSettings.showDebugInfo,
            SerialNumber = _stripeTaxSettings.SerialNumber
        };

        // Copies only the address fields that the test calculation uses, so the form keeps what
        // the admin typed.
        if (testAddress != null)
        {
            model.TestAddress.CountryId = testAddress.CountryId;
            model.TestAddress.StateProvinceId = testAddress.StateProvinceId;
            model.TestAddress.City = testAddress.City;
            model.TestAddress.Address1 = testAddress.Address1;
            model.TestAddress.ZipPostalCode = testAddress.ZipPostalCode;
        }

        model.LicenseStatus = await _vsn.GetLicenseStatusAsync();
        model.StoreUrl = await _vsn.GetStoreUrlAsync();
        model.TrialPeriodEnd = _vsn.GetTrialPeriodEnd();
        model.IsConfigured = _stripeTaxManager.IsConfigured();
        model.IsTestMode = _stripeTaxManager.IsTestMode();
        model.IsActiveProvider = await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName);
        // The enum value only selects the enum type, and the list covers all its values. Passing
        // false leaves no entry marked as selected.
        model.TaxOriginAddressTypes = (await TaxOriginAddressType.StripeHeadOffice.ToSelectListAsync(false))
            .Select(type => new SelectListItem(type.Text, type.Value))
            .ToList();
        model.TaxOriginAddressWarning = await PrepareTaxOriginAddressWarningAsync();
        // Collapsed or expanded panel state is stored per admin customer. A missing attribute
        // falls back to false, which means the panel is shown.
        model.HideLicenseBlock = await _genericAttributeService
            .GetAttributeAsync(customer, StripeTaxProDefaults.HideLicenseBlock, defaultValue: false);
        model.HideGeneralBlock = await _genericAttributeService
            .GetAttributeAsync(customer, StripeTaxProDefaults.HideGeneralBlock, defaultValue: false);
        model.HideLogBlock = await _genericAttributeService
            .GetAttributeAsync(customer, StripeTaxProDefaults.HideLogBlock, defaultValue: false);
        model.HideTestTaxBlock = await _genericAttributeService
            .GetAttributeAsync(customer, StripeTaxProDefaults.HideTestTaxBlock, defaultValue: false);
        model.HideLicenseDebuggingBlock = await _genericAttributeService
            .GetAttributeAsync(customer, StripeTaxProDefaults.HideLicenseDebuggingBlock, defaultValue: false);

        // Tax codes are fetched from Stripe only when the plugin is configured. With no codes,
        // AvailableTaxCodes keeps the model's default.
        var taxCodes = model.IsConfigured
            ? await _stripeTaxManager.GetTaxCodesAsync()
            : null;
        if (taxCodes?.Any() == true)
        {
            var defaultText = await _localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.TaxCode.Default");
            model.AvailableTaxCodes = PrepareTaxCodeItems(taxCodes, defaultText);
        }

        await _baseAdminModelFactory.PrepareCountriesAsync(model.TestAddress.AvailableCountries);
        // Depends on TestAddress.CountryId, so it must run after the test address is copied above.
        await _baseAdminModelFactory.PrepareStatesAndProvincesAsync(model.TestAddress.AvailableStates,
            model.TestAddress.CountryId);

        model.TaxTransactionLogSearchModel.SetGridPageSize();
        // Lists the request types without Unknown and puts an "All" entry with value "0" first for
        // the log filter.
        model.TaxTransactionLogSearchModel.AvailableRequestTypes = (await TaxRequestType.CartTax.ToSelectListAsync(false))
            .Where(type => type.Value != ((int)TaxRequestType.Unknown).ToString())
            .Select(type => new SelectListItem(type.Text, type.Value))
            .ToList();
        model.TaxTransactionLogSearchModel.AvailableRequestTypes.Insert(0,
            new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Log.Fields.RequestType.All"), "0"));

        await NotifyAboutLicenceAsync();

        return View("~/Plugins/Tax.StripeTax/Views/Configure.cshtml", model);
    }

    #endregion

    #region Methods

    public async Task<IActionResult> Configure(string testTaxResult = null)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        return await ConfigureViewAsync(testTaxResult: testTaxResult);
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("save")]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        // The debug flag and serial number are saved on their own, before validation. They
        // therefore persist even when the rest of the form is rejected below.
        _stripeTaxSettings.showDebugInfo = model.showDebugInfo;
        _stripeTaxSettings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
        // Each setting is saved for store 0 without clearing the cache. The cache is then cleared
        // once after both writes, and the cached settings dictionary is removed.
        await _settingService.SaveSettingAsync(_stripeTaxSettings, settings => settings.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(_stripeTaxSettings, settings => settings.SerialNumber, 0, false);
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Runs on every save, whether or not the model is valid.
        await _vsn.RefreshRegisterAsync();

        // An invalid form returns without saving the remaining settings. The page then shows the
        // stored values again, with only the test address kept.
        if (!ModelState.IsValid)
            return await ConfigureViewAsync(model.TestAddress);

        // Blank or missing keys and codes are stored as empty strings, so the comparison below
        // treats null and empty as equal after trimming.
        var secretKey = model.SecretKey?.Trim() ?? string.Empty;
        var defaultTaxCode = model.DefaultTaxCode?.Trim() ?? string.Empty;
        var shippingTaxCode = model.ShippingTaxCode?.Trim() ?? string.Empty;
        var paymentFeeTaxCode = model.PaymentFeeTaxCode?.Trim() ?? string.Empty;

        // This is computed before the settings are overwritten, because it compares old values
        // with new ones. Only the key, the tax codes, the origin type and the address-only flag
        // trigger a cache clear. Changing only cache times, logging or country and state codes
        // does not.
        var shouldClearCaches =
            !string.Equals(_stripeTaxSettings.SecretKey, secretKey)
            || !string.Equals(_stripeTaxSettings.DefaultTaxCode, defaultTaxCode)
            || !string.Equals(_stripeTaxSettings.ShippingTaxCode, shippingTaxCode)
            || !string.Equals(_stripeTaxSettings.PaymentFeeTaxCode, paymentFeeTaxCode)
            || _stripeTaxSettings.TaxOriginAddressType != (TaxOriginAddressType)model.TaxOriginAddressTypeId
            || _stripeTaxSettings.GetTaxRateByAddressOnly != model.GetTaxRateByAddressOnly;

        _stripeTaxSettings.SecretKey = secretKey;
        _stripeTaxSettings.EnableLogging = model.EnableLogging;
        _stripeTaxSettings.CreateTransactions = model.CreateTransactions;
        _stripeTaxSettings.TaxOriginAddressType = (TaxOriginAddressType)model.TaxOriginAddressTypeId;
        _stripeTaxSettings.DefaultTaxCode = defaultTaxCode;
        _stripeTaxSettings.ShippingTaxCode = shippingTaxCode;
        _stripeTaxSettings.PaymentFeeTaxCode = paymentFeeTaxCode;
        _stripeTaxSettings.GetTaxRateByAddressOnly = model.GetTaxRateByAddressOnly;
        _stripeTaxSettings.TaxRateByAddressCacheTime = model.TaxRateByAddressCacheTime;
        _stripeTaxSettings.GetTaxTotalAfterShippingMethodOnly = model.GetTaxTotalAfterShippingMethodOnly;
        _stripeTaxSettings.TaxTotalCacheTime = model.TaxTotalCacheTime;
        // Country and state lists are normalized before storing, for example "ca; us" becomes
        // "CA,US".
        _stripeTaxSettings.AllowCountryCodes = NormalizeCodes(model.AllowCountryCodes);
        _stripeTaxSettings.AllowStateProvinceCodes = NormalizeCodes(model.AllowStateProvinceCodes);
        _stripeTaxSettings.DenyStateProvinceCodes = NormalizeCodes(model.DenyStateProvinceCodes);

        // Saves the whole settings object, then drops the cached settings dictionary so later
        // reads see the new values.
        await _settingService.SaveSettingAsync(_stripeTaxSettings);
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        if (shouldClearCaches)
            await _stripeTaxManager.ClearCachesAsync(true);

        _notificationService.SuccessNotification(await _localizationService
            .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.SettingsSaved"));

        return await ConfigureViewAsync(model.TestAddress);
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("check-connection")]
    public async Task<IActionResult> CheckConnection(ConfigurationModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        // Clears the manager's caches before requesting the account tax settings, so a cached
        // result is not reused for this check.
        await _stripeTaxManager.ClearCachesAsync(true);

        var (settings, error) = await _stripeTaxManager.GetTaxSettingsAsync();
        // A null settings object means failure, and the error text from the manager is appended to
        // the notification.
        if (settings == null)
        {
            var errorText = await _localizationService
                .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.ConnectionFailed");
            _notificationService.ErrorNotification($"{errorText}: {error}");

            return await ConfigureViewAsync(model.TestAddress);
        }

        // Picks the wording from the manager's test-mode check, which is inserted into the success
        // message.
        var mode = await _localizationService.GetResourceAsync(_stripeTaxManager.IsTestMode()
            ? "Plugins.Tax.StripeTax.TestMode"
            : "Plugins.Tax.StripeTax.Live");
        var resourceText = await _localizationService
            .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.ConnectionSucceeded");
        _notificationService.SuccessNotification(string.Format(resourceText, mode));

        // The status is compared without regard to case. Any status other than "active" leads to
        // the incomplete-setup warning.
        if (string.Equals(settings.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            // Joins the head office city, state and country and skips null or empty parts. For
            // example, a null city, state "CA" and country "US" give "CA, US".
            var location = string.Join(", ", new[]
            {
                settings.HeadOffice?.Address?.City,
                settings.HeadOffice?.Address?.State,
                settings.HeadOffice?.Address?.Country
            }.Where(value => !string.IsNullOrEmpty(value)));
            var setupResourceText = await _localizationService
                .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.SetupActive");
            _notificationService.SuccessNotification(string.Format(
                setupResourceText,
                location,
                settings.Defaults?.TaxCode,
                settings.Defaults?.TaxBehavior));
        }
        else
        {
            // A missing pending-details block gives an empty field list, so the warning then shows
            // the status followed by nothing.
            var missingFields = settings.StatusDetails?.Pending?.MissingFields ?? new List<string>();
            var missingFieldList = string.Join(", ", missingFields);
            var setupResourceText = await _localizationService
                .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.SetupIncomplete");
            _notificationService.WarningNotification(string.Format(
                setupResourceText,
                settings.Status,
                missingFieldList));
        }

        return await ConfigureViewAsync(model.TestAddress);
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("test-tax")]
    public async Task<IActionResult> TestTaxRequest(ConfigurationModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        // Builds a throwaway address from the posted test fields. A missing TestAddress gives an
        // address with all of these fields null.
        var (calculation, error) = await _stripeTaxManager.CreateTestCalculationAsync(new Nop.Core.Domain.Common.Address
        {
            City = model.TestAddress?.City,
            CountryId = model.TestAddress?.CountryId,
            Address1 = model.TestAddress?.Address1,
            ZipPostalCode = model.TestAddress?.ZipPostalCode,
            StateProvinceId = model.TestAddress?.StateProvinceId
        });
        var testTaxResult = string.Empty;
        if (calculation != null)
        {
            var currency = calculation.Currency?.ToUpperInvariant() ?? string.Empty;
            // The subtotal is derived as total minus exclusive tax, both in minor units, before
            // conversion with the currency code.
            var subTotal = StripeTaxManager.FromMinorUnits(
                calculation.AmountTotal - calculation.TaxAmountExclusive,
                currency);
            var taxAmount = StripeTaxManager.FromMinorUnits(calculation.TaxAmountExclusive, currency);
            // The effective rate is the tax divided by the subtotal, times 100. For example,
            // converted amounts of 10 and 0.8 give 8. A zero subtotal gives 0 instead of dividing.
            var taxRate = subTotal > 0 ? taxAmount / subTotal * 100 : 0;

            var result = new StringBuilder();
            result.AppendLine($"Tax calculation: {calculation.Id}");
            result.AppendLine($"Subtotal: {subTotal.ToString("0.##", CultureInfo.InvariantCulture)} {currency}, Tax total: {taxAmount.ToString("0.##", CultureInfo.InvariantCulture)} {currency}, Effective tax rate: {taxRate.ToString("0.####", CultureInfo.InvariantCulture)}%");

            // Only the first line item's breakdown is used for the detailed, per-jurisdiction
            // lines.
            var lineBreakdown = calculation.LineItems?.Data?.FirstOrDefault()?.TaxBreakdown;
            if (lineBreakdown?.Any() == true)
            {
                foreach (var breakdown in lineBreakdown)
                {
                    var amount = StripeTaxManager.FromMinorUnits(breakdown.Amount, currency);
                    result.AppendLine($"- {breakdown.Jurisdiction?.DisplayName} [{breakdown.Jurisdiction?.Level}]: {breakdown.TaxRateDetails?.DisplayName} ({breakdown.TaxRateDetails?.TaxType}, {breakdown.TaxRateDetails?.PercentageDecimal}%), {amount.ToString("0.##", CultureInfo.InvariantCulture)} {currency}, {breakdown.TaxabilityReason}");
                }
            }
            else
            {
                // Falls back to the calculation-level breakdown when the first line has none. A
                // null breakdown list adds no lines.
                foreach (var breakdown in calculation.TaxBreakdown ?? new List<CalculationTaxBreakdown>())
                {
                    var amount = StripeTaxManager.FromMinorUnits(breakdown.Amount, currency);
                    result.AppendLine($"{breakdown.TaxRateDetails?.Country}, {breakdown.TaxRateDetails?.State}, {breakdown.TaxRateDetails?.TaxType}, {breakdown.TaxRateDetails?.PercentageDecimal}%, {amount.ToString("0.##", CultureInfo.InvariantCulture)} {currency}, {breakdown.TaxabilityReason}");
                }
            }

            testTaxResult = result.ToString();

            var testTaxResourceText = await _localizationService
                .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.TestTaxSucceeded");
            _notificationService.SuccessNotification(testTaxResourceText, true);
        }
        else
        {
            // On failure the error text replaces the result, so the page and the log show the
            // reason.
            testTaxResult = error;
            var testTaxFailedResourceText = await _localizationService
                .GetResourceAsync("Plugins.Tax.StripeTax.Notifications.TestTaxFailed");
            _notificationService.ErrorNotification($"{testTaxFailedResourceText}: {error}", true);
        }

        // The test address and result are logged only while showDebugInfo is on, which
        // LogMessageAsync enforces.
        await LogMessageAsync($"Test address: {model.TestAddress?.Address1}, {model.TestAddress?.City}, {model.TestAddress?.ZipPostalCode}, state/province id: {model.TestAddress?.StateProvinceId}, country id: {model.TestAddress?.CountryId}{Environment.NewLine}{testTaxResult}");

        // Passes both the address and the result text, so the form and the result box survive the
        // re-render.
        return await ConfigureViewAsync(model.TestAddress, testTaxResult);
    }

    /// <summary>
    /// Returns, as JSON, the warning for the origin type the admin just picked. Shipping-origin and
    /// default-tax-address warnings are formatted with a link to the matching settings page. An
    /// unknown type id gives a null Result.
    /// </summary>
    public async Task<IActionResult> ChangeOriginAddressType(int typeId)
    {
        var warning = (TaxOriginAddressType)typeId switch
        {
            TaxOriginAddressType.ShippingOrigin => string.Format(
                await _localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.TaxOriginAddressType.ShippingOriginWarning"),
                Url.Action("ShippingSettings", "Setting")),
            TaxOriginAddressType.DefaultTaxAddress => string.Format(
                await _localizationService.GetResourceAsync("Plugins.Tax.StripeTax.Fields.TaxOriginAddressType.DefaultTaxAddressWarning"),
                Url.Action("Companies", "MelveVoCompanies")),
            TaxOriginAddressType.StripeHeadOffice => await _localizationService
                .GetResourceAsync("Plugins.Tax.StripeTax.Fields.TaxOriginAddressType.StripeHeadOfficeWarning"),
            _ => null
        };

        return Json(new
        {
            Result = warning
        });
    }

    /// <summary>
    /// Serves the log grid. Request type, date range and paging come from the search model.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> LogList(TaxTransactionLogSearchModel searchModel)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return await AccessDeniedDataTablesJson();

        // The grid's page number is passed one lower. The end date is moved one day later before
        // it is used as the upper bound.
        var logs = await _taxTransactionLogService.GetTaxTransactionLogsAsync(searchModel.RequestTypeId,
            searchModel.CreatedFrom, searchModel.CreatedTo?.AddDays(1), searchModel.Page - 1, searchModel.PageSize);
        var model = await new TaxTransactionLogListModel().PrepareToGridAsync(searchModel, logs, () =>
        {
            // Maps each log row lazily as the grid is prepared. The request type is localized and
            // the customer's email is looked up by id. A null customer id is looked up as 0, and
            // the email is null when no customer is found.
            return logs.SelectAwait(async log => new TaxTransactionLogModel
            {
                Id = log.Id,
                RequestTypeId = log.RequestTypeId,
                RequestType = await _localizationService.GetLocalizedEnumAsync((TaxRequestType)log.RequestTypeId),
                StatusCode = log.StatusCode,
                Url = log.Url,
                RequestMessage = log.RequestMessage,
                ResponseMessage = log.ResponseMessage,
                CustomerId = log.CustomerId,
                CustomerEmail = (await _customerService.GetCustomerByIdAsync(log.CustomerId ?? 0))?.Email,
                CreatedDate = log.CreatedDateUtc
            });
        });

        return Json(model);
    }

    /// <summary>
    /// Clears the plugin's log file and returns to the configuration page.
    /// </summary>
    public async Task<IActionResult> ClearLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        _zendatraLogger.ClearLogFile();

        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Sends the log as a plain-text download under the logger's file name. When no content is
    /// returned, it redirects back to the configuration page.
    /// </summary>
    public async Task<IActionResult> GetLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

        var fileContent = await _zendatraLogger.ReadAllBytesAsync();
        if (fileContent is not null)
            return File(fileContent, MimeTypes.TextPlain, _zendatraLogger.GetFileName());

        return RedirectToAction("Configure");
    }

    public async Task<IActionResult> ExtendTrial()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            return AccessDeniedView();

            // On failure, the debug output is logged only while debugging is on, and each reported
            // error is shown as its own notification.
            if (!await _vsn.RenewTrialPeriodAsync())
            {
                await LogMessageAsync(_vsn.GetDebug());
                if (_vsn.HasErrors())
                {
                    foreach (var error in _vsn.GetErrors())
                        _notificationService.ErrorNotification(error, true);
                }
            }
            else
            {
                _notificationService.SuccessNotification(
                    "A request has been sent to Versioned Studio to operate the demo in test mode");
            }

        // Both outcomes return to the configuration page, where the notifications and the updated
        // trial state appear.
        return RedirectToAction("Configure");
    }

    #endregion
}
