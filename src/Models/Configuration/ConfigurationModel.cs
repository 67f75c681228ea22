/*
 * Carries the tax add-on's admin settings between the configuration page and the code that loads
 * and saves them, as a nopCommerce model record. The page fills the edited fields: license
 * details, access key, logging, tax codes, cache times and region filters. The other members are
 * filled before rendering: state flags, dropdown options, the test address with its result, and
 * the log search model. The Hide* flags hold whether each block of the page is collapsed.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Tax.StripeTax.Domain;
using MelveVo.Plugin.Tax.StripeTax.Models.Log;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.StripeTax.Models.Configuration
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// Creates the nested models and option lists up front, so a new model can go to a view or
        /// through model binding without those members being null.
        /// </summary>
        public ConfigurationModel()
        {
            TestAddress = new AddressModel();
            TaxOriginAddressTypes = new List<SelectListItem>();
            AvailableTaxCodes = new List<SelectListItem>();
            TaxTransactionLogSearchModel = new TaxTransactionLogSearchModel();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Keeps its lower-case name as it stands; the display attribute links its label to the
        /// matching resource key.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Settings.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Settings.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// Like the next few members, carries no display name attribute, unlike the edited fields
        /// above.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Held as a string, so any date formatting has to happen before it is assigned.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        public bool HideLicenseBlock { get; set; }

        public bool IsConfigured { get; set; }

        public bool IsTestMode { get; set; }

        public bool IsActiveProvider { get; set; }

        #region General Settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.ApiVersion")]
        public string ApiVersion { get; set; }
        
        /// <summary>
        /// NoTrim stops nopCommerce's binder from trimming whitespace, so the key is posted back
        /// exactly as entered.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.SecretKey")]
        [NoTrim]
        public string SecretKey { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.EnableLogging")]
        public bool EnableLogging { get; set; }

        /// <summary>
        /// Together with TestTaxResult below, holds the input and the output of a test tax
        /// calculation.
        /// </summary>
        public AddressModel TestAddress { get; set; }

        public string TestTaxResult { get; set; }

        public TaxTransactionLogSearchModel TaxTransactionLogSearchModel { get; set; }

        public bool HideGeneralBlock { get; set; }

        public bool HideLogBlock { get; set; }

        public bool HideTestTaxBlock { get; set; }

        public bool HideLicenseDebuggingBlock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.CreateTransactions")]
        public bool CreateTransactions { get; set; }

        /// <summary>
        /// Holds the value chosen from TaxOriginAddressTypes, stored as a plain integer id.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.TaxOriginAddressType")]
        public int TaxOriginAddressTypeId { get; set; }

        public IList<SelectListItem> TaxOriginAddressTypes { get; set; }

        public string TaxOriginAddressWarning { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.DefaultTaxCode")]
        public string DefaultTaxCode { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.ShippingTaxCode")]
        public string ShippingTaxCode { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.PaymentFeeTaxCode")]
        public string PaymentFeeTaxCode { get; set; }

        /// <summary>
        /// Shared list of options for the default, shipping and payment fee tax code fields above.
        /// </summary>
        public IList<SelectListItem> AvailableTaxCodes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.GetTaxRateByAddressOnly")]
        public bool GetTaxRateByAddressOnly { get; set; }
        
        /// <summary>
        /// Paired with GetTaxRateByAddressOnly, in the same way that TaxTotalCacheTime is paired
        /// with GetTaxTotalAfterShippingMethodOnly.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.TaxRateByAddressCacheTime")]
        public int TaxRateByAddressCacheTime { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.GetTaxTotalAfterShippingMethodOnly")]
        public bool GetTaxTotalAfterShippingMethodOnly { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.TaxTotalCacheTime")]
        public int TaxTotalCacheTime { get; set; }

        /// <summary>
        /// Each region filter, including the state and province allow and deny lists below, is held
        /// as one free-form string.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.AllowCountryCodes")]
        public string AllowCountryCodes { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.AllowStateProvinceCodes")]
        public string AllowStateProvinceCodes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Fields.DenyStateProvinceCodes")]
        public string DenyStateProvinceCodes { get; set; }

        #endregion

        #endregion
    }
}
