using Nop.Core.Configuration;
using MelveVo.Plugin.Tax.StripeTax.Domain;

namespace MelveVo.Plugin.Tax.StripeTax
{
    /// <summary>
    /// Represents StripeTax plugin settings
    /// </summary>
    public class StripeTaxProSettings : ISettings
    {
        /// <summary>
        /// Represents the secret key used for authentication or encryption purposes.
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Plugin logging stripe response. Includes both sad and happy messages.  .
        /// </summary>
        public bool EnableLogging { get; set; }

        /// <summary>
        /// Whether to create tax transactions
        /// </summary>
        public bool CreateTransactions { get; set; }

        /// <summary>
        /// Define Origin Address to use for tax calculation
        /// </summary>
        public TaxOriginAddressType TaxOriginAddressType { get; set; }

        /// <summary>
        /// Custom tax class ID to use for default product tax code
        /// </summary>
        public string DefaultTaxCode { get; set; }

        /// <summary>
        /// Custom tax class ID to use for shipping tax code
        /// </summary>
        public string ShippingTaxCode { get; set; }

        /// <summary>
        /// Custom tax class ID to use for payment fee tax code
        /// </summary>
        public string PaymentFeeTaxCode { get; set; }

        /// <summary>
        /// Whether to get the tax rate by address only (don't use Stripe)
        /// </summary>
        public bool GetTaxRateByAddressOnly { get; set; }

        /// <summary>
        /// Whether to cache GetTaxRateByAddress to reduce repetitive calls for each page load
        /// </summary>
        public int TaxRateByAddressCacheTime { get; set; }

        /// <summary>
        /// Get only the total tax after shippingMethod is set. The shipping method is not available at the beginning of the chekout process
        /// </summary>
        public bool GetTaxTotalAfterShippingMethodOnly { get; set; }

        /// <summary>
        /// Whether to cache GetTaxTotal to reduce repetitive calls for each page load
        /// </summary>
        public int TaxTotalCacheTime { get; set; }

        /// <summary>
        /// Restrict tax to purchases shipping to these country codes. 
        /// Can be used with StateProvince/Region and/or PostalCode or by itself. 
        /// Range/item use commas as delimiters, do not use a space. 
        /// Example: 98101-98199,98500-98799,98999 or US-WA,US-LA
        /// </summary>
        public string AllowCountryCodes { get; set; }

        /// <summary>
        /// Restrict tax to purchases shipping to these state/provinces. 
        /// Can be used with PostalCode and/or Country Codes.
        /// Range/item use commas as delimiters, do not use a space. 
        /// Example: 98101-98199,98500-98799,98999 or WA,LA,AL-AR
        /// </summary>
        public string AllowStateProvinceCodes { get; set; }

        /// <summary>
        /// Exclude tax for purchases shipping to these state/provinces. 
        /// The opposite of Restricting to State/Province Codes. 
        /// State/Provinces use 2 digit codes. Postal code are Zip codes in the US. 
        /// Range/item use commas as delimiters, do not use a space. 
        /// Example: WA,LA,AL,AR-GA,MS or 98101-98199,98500-98799,98999
        /// </summary>
        public string DenyStateProvinceCodes { get; set; }

        /// <summary>
        /// Show debug information block in tax calculation on cart pages
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// License Serial Number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// License Version Number
        /// </summary>
        public int Version { get; set; }
    }
}
