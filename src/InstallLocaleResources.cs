/*
 * Keeps the plugin's English UI texts in one dictionary and uses the same dictionary for install,
 * update and uninstall, so all three act on exactly the same set of keys. Install and update both
 * add or overwrite every entry. Uninstall deletes those keys by exact name, and can also delete
 * resources under a prefix the caller passes in. All three reach the localization service through
 * the static engine context, so they need the engine to be running before they are called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Tax.StripeTax
{
    /// <summary>
    /// Holds the plugin's English locale resources and installs, updates and removes them
    /// </summary>
    public static class InstallLocaleResources
    {
        #region Resources

        /// <summary>
        /// Keys are deleted by exact name on uninstall because they use several different prefixes
        /// (Plugins.ZENDATRA, Admin.MelveVo, Plugins.Tax, MelveVo.Plugin and Enums.MelveVo), so no
        /// single prefix covers them all. Callers look texts up by exactly these strings, including
        /// the warning keys that contain spaces. Values with {0}, {1} or {2} are format templates
        /// that callers fill, for example SetupActive takes head office, default tax code and tax
        /// behavior in that order. Entries are written with the indexer, so a repeated key silently
        /// replaces the earlier text rather than throwing.
        /// </summary>
        private static readonly Dictionary<string, string> _resources = new()
        {
            //menu
            ["Plugins.ZENDATRA.StripeTax.ManageTemplates.Label"] = "Stripe Professional Tax",
            ["Plugins.ZENDATRA.StripeTax.Configuration"] = "Configuration",

            //license settings
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Settings.showDebugInfo"] = "Show debug info",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Settings.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Settings.StoreUrl"] = "Store URL",

            //fields
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.ApiVersion"] = "API version",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.SecretKey"] = "Secret key",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.EnableLogging"] = "Enable logging",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.CreateTransactions"] = "Create tax transactions",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.TaxOriginAddressType"] = "Tax origin address",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.DefaultTaxCode"] = "Default tax code",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.ShippingTaxCode"] = "Shipping tax code",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.PaymentFeeTaxCode"] = "Payment fee tax code",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.GetTaxRateByAddressOnly"] = "Tax rates by address only",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.TaxRateByAddressCacheTime"] = "Tax rate cache time (minutes)",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.GetTaxTotalAfterShippingMethodOnly"] = "Tax total after shipping method only",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.TaxTotalCacheTime"] = "Tax total cache time (minutes)",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.AllowCountryCodes"] = "Allowed country codes",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.AllowStateProvinceCodes"] = "Allowed state/province codes",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Fields.DenyStateProvinceCodes"] = "Denied state/province codes",
            ["Plugins.Tax.StripeTax.Fields.TaxCode.Default"] = "Not set",
            ["Plugins.Tax.StripeTax.Fields.InvalidTaxCode"] = "Enter a valid Stripe tax code (e.g. txcd_99999999).",
            ["Plugins.Tax.StripeTax.Fields.SecretKey.Validation"] = "The secret key must start with sk_test or sk_live.",
            ["Plugins.Tax.StripeTax.Fields.TaxTotalCacheTime.Validation"] = "The cache time cannot be negative.",
            ["Plugins.Tax.StripeTax.Fields.TaxRateByAddressCacheTime.Validation"] = "The cache time cannot be negative.",

            //tax origin address
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressType.ShippingOriginWarning"] = "Tax is calculated from the shipping origin address; set it in the <a href=\"{0}\">shipping settings</a>.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressType.DefaultTaxAddressWarning"] = "Tax is calculated from the default tax address; set it in the <a href=\"{0}\">company settings</a>.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressType.StripeHeadOfficeWarning"] = "Tax is calculated from the head office address in your Stripe Tax settings.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.the configured tax origin address is not set"] = "The tax origin address ({0}) is not set.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.the configured tax origin address has no country set"] = "The tax origin address ({0}) has no country.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.the configured tax origin address has no postal code"] = "The tax origin address ({0}) has no postal code.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.FixStoreAddress"] = "<a href=\"{0}\">Fix the store address</a>.",
            ["Plugins.Tax.StripeTax.Fields.TaxOriginAddressWarning.FixCompanyAddress"] = "<a href=\"{0}\">Fix the company address</a>.",

            //notifications
            ["Plugins.Tax.StripeTax.TestMode"] = "test mode",
            ["Plugins.Tax.StripeTax.Live"] = "live mode",
            ["Plugins.Tax.StripeTax.Notifications.SettingsSaved"] = "The settings have been saved.",
            ["Plugins.Tax.StripeTax.Notifications.ConnectionFailed"] = "Connection to Stripe failed",
            ["Plugins.Tax.StripeTax.Notifications.ConnectionSucceeded"] = "Connected to Stripe ({0}).",
            ["Plugins.Tax.StripeTax.Notifications.SetupActive"] = "Stripe Tax is active. Head office: {0}; default tax code: {1}; tax behavior: {2}.",
            ["Plugins.Tax.StripeTax.Notifications.SetupIncomplete"] = "Stripe Tax setup is incomplete (status: {0}). Missing: {1}.",
            ["Plugins.Tax.StripeTax.Notifications.TestTaxSucceeded"] = "The test tax calculation succeeded.",
            ["Plugins.Tax.StripeTax.Notifications.TestTaxFailed"] = "The test tax calculation failed",

            //log
            ["Plugins.Tax.StripeTax.Log.Fields.RequestType.All"] = "All",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.Search.RequestType"] = "Request type",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.Search.CreatedFrom"] = "Created from",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.Search.CreatedTo"] = "Created to",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.RequestType"] = "Request type",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.StatusCode"] = "Status code",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.Url"] = "URL",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.RequestMessage"] = "Request",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.ResponseMessage"] = "Response",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.Customer"] = "Customer",
            ["Admin.MelveVo.Plugin.Tax.StripeTax.Log.CreatedDate"] = "Created on",

            //tax categories
            ["MelveVo.Plugin.Tax.StripeTax.TaxCategories.TaxCode.Format.Error"] = "\"{0}\" is not a valid Stripe tax code.",
            ["MelveVo.Plugin.Tax.StripeTax.TaxCategories.TaxCode.Available.Error"] = "\"{0}\" is not an available Stripe tax code.",

            //enums
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxOriginAddressType.ShippingOrigin"] = "Shipping origin address",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxOriginAddressType.DefaultTaxAddress"] = "Default tax address",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxOriginAddressType.StripeHeadOffice"] = "Stripe head office address",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.Unknown"] = "Unknown",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.CartTax"] = "Cart tax",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.AddressTaxRate"] = "Address tax rate",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.CheckoutCalculation"] = "Checkout calculation",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.OrderCalculation"] = "Order calculation",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.OrderTransaction"] = "Order transaction",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.Refund"] = "Refund",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.Void"] = "Void",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.OrderCancelled"] = "Order cancelled",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.OrderDeleted"] = "Order deleted",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.TestCalculation"] = "Test calculation",
            ["Enums.MelveVo.Plugin.Tax.StripeTax.Domain.TaxRequestType.ConnectionTest"] = "Connection test",

            //views
            ["Plugins.Tax.StripeTax.Configuration.License"] = "License",
            ["Plugins.Tax.StripeTax.Configuration.General"] = "General settings",
            ["Plugins.Tax.StripeTax.Configuration.TestTax"] = "Test tax calculation",
            ["Plugins.Tax.StripeTax.Configuration.Log"] = "Log",
            ["Plugins.Tax.StripeTax.LicenseStatus"] = "License status",
            ["Plugins.Tax.StripeTax.TrialPeriodEnd"] = "Trial period ends",
            ["Plugins.Tax.StripeTax.ExtendTrial"] = "Extend trial",
            ["Plugins.Tax.StripeTax.CheckConnection"] = "Check connection",
            ["Plugins.Tax.StripeTax.TestTax.Button"] = "Calculate test tax",
            ["Plugins.Tax.StripeTax.Log.Download"] = "Download log file",
            ["Plugins.Tax.StripeTax.Log.Clear"] = "Clear log file",
            ["Plugins.Tax.StripeTax.Log.Search"] = "Search",
            ["Plugins.Tax.StripeTax.IsActiveProvider"] = "Stripe Tax is the active tax provider.",
            ["Plugins.Tax.StripeTax.NotActiveProvider"] = "Stripe Tax is not the active tax provider.",
            ["Plugins.Tax.StripeTax.TaxCategories.Title"] = "Tax categories",
            ["Plugins.Tax.StripeTax.TaxCategories.Name"] = "Name",
            ["Plugins.Tax.StripeTax.TaxCategories.DisplayOrder"] = "Display order",
            ["Plugins.Tax.StripeTax.TaxCategories.TaxCode"] = "Stripe tax code",
            ["Plugins.Tax.StripeTax.TaxCategories.TaxCodeName"] = "Tax code name",
            ["Plugins.Tax.StripeTax.TaxCategories.TaxCodeDescription"] = "Tax code description",
            ["Plugins.Tax.StripeTax.TaxCategories.Add"] = "Add tax category",
            ["Plugins.Tax.StripeTax.Save"] = "Save",
            ["Plugins.Tax.StripeTax.Delete"] = "Delete",
            ["Plugins.Tax.StripeTax.TestTax.Country"] = "Country",
            ["Plugins.Tax.StripeTax.TestTax.StateProvince"] = "State / province",
            ["Plugins.Tax.StripeTax.TestTax.City"] = "City",
            ["Plugins.Tax.StripeTax.TestTax.Address1"] = "Address",
            ["Plugins.Tax.StripeTax.TestTax.ZipPostalCode"] = "Zip / postal code"
        };

        #endregion

        #region Methods

        /// <summary>
        /// Add all locale resources of the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task InstallAsync()
        {
            // Sends the whole dictionary in one call, so each key is added if it is missing or has
            // its text replaced if it already exists. Installing twice therefore leaves the same
            // resources as installing once.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Add missing locale resources and change those whose text has changed
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task UpdateAsync()
        {
            // Does the same call as install. Because the full dictionary is sent, new keys are
            // added and changed texts are overwritten, but keys that have been removed from the
            // dictionary stay in the database until uninstall.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Remove all locale resources of the plugin, and those starting with the given name
        /// </summary>
        /// <param name="name">Resource name prefix to remove as well</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task UnInstallAsync(string name)
        {
            // Resolves the service once and uses it for both deletions below.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Deletes only the keys listed in the dictionary, by exact name. A resource the plugin
            // created under a key that is no longer in the dictionary is left unless the prefix
            // below matches it.
            await localizationService.DeleteLocaleResourcesAsync(_resources.Keys.ToList());
            // The prefix deletion runs only when a name is given; with null or an empty string,
            // only the dictionary's own keys are removed.
            if (!string.IsNullOrEmpty(name))
                await localizationService.DeleteLocaleResourcesAsync(name);
        }

        #endregion
    }
}
