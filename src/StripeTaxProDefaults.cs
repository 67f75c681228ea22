using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.StripeTax;

/// <summary>
/// Represents plugin constants
/// </summary>
public class StripeTaxProDefaults
{
    /// <summary>
    /// Gets a plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.StripeTaxPro";

    #region Http clients

    /// <summary>
    /// Gets a name of the http client to get the tax rate
    /// </summary>
    public static string HttpClientName => $"{SystemName} tax rate http client";

    #endregion

    #region General

    /// <summary>
    /// Gets default connection settings
    /// </summary>
    public static (string Name, string Url, string Version) AppInfo
    {
        get
        {
            (string Name, string Url, string Version) appDetails = (
                Name: SystemName,
                Url: "https://vendor.example",
                Version: "1.0.6");

            return appDetails;
        }
    }

    /// <summary>
    /// Gets a value indicating whether non-taxable tax code
    /// </summary>
    public static string NontaxableTaxCode => "txcd_00000000";

    /// <summary>
    /// Gets a default tax code for shipping
    /// </summary>
    public static string DefaultShippingTaxCode => "txcd_92010001";

    /// <summary>
    /// Gets a shipping address source
    /// </summary>
    public static string ShippingAddressSource => "shipping_address";

    /// <summary>
    /// Gets a billing address source
    /// </summary>
    public static string BillingAddressSource => "billing_address";

    /// <summary>
    /// Gets amount which will be used to test availability of the tax rate
    /// </summary>
    public static decimal TaxRateProbeAmount => 100M;

    /// <summary>
    /// Gets the address of the licence server
    /// </summary>
    public static string LicenseServerUrl => $"{AppInfo.Url}/api/license/";

    /// <summary>
    /// Gets the prefix of the secret keys in test mode
    /// </summary>
    public static string SecretTestPrefix => "sk_test";

    /// <summary>
    /// Gets the prefix of the Stripe tax code identifiers
    /// </summary>
    public static string TaxCodePrefix => "txcd_";

    /// <summary>
    /// Gets the reference of the payment method additional fee line
    /// </summary>
    public static string ReferencePaymentFee => "payment_fee";

    /// <summary>
    /// Gets the calculation field to expand to get the line items
    /// </summary>
    public static string ExpandLineItems => "line_items";

    #endregion

    #region Stripe endpoints

    public static string CalculationsUrl => "https://api.stripe.com/v1/tax/calculations";

    public static string TransactionsUrl => "https://api.stripe.com/v1/tax/transactions/create_from_calculation";

    public static string ReversalsUrl => "https://api.stripe.com/v1/tax/transactions/create_reversal";

    public static string SettingsUrl => "https://api.stripe.com/v1/tax/settings";

    #endregion

    #region Metadata

    public static string MetadataOrderId => "order_id";

    public static string MetadataOrderGuid => "order_guid";

    public static string MetadataStoreId => "store_id";

    public static string MetadataCustomerId => "customer_id";

    public static string MetadataProductId => "product_id";

    public static string MetadataSku => "sku";

    public static string MetadataProductName => "product_name";

    public static string MetadataPaymentMethod => "payment_method";

    #endregion

    #region Reversal reasons

    public const string ReasonRefund = "Refund";

    public const string ReasonVoid = "Void";

    public const string ReasonOrderCancelled = "Customer cancelled";

    public const string ReasonOrderDeleted = "Deleted order";

    #endregion

    #region Setup

    /// <summary>
    /// Gets a name of the configuration route
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.Tax.StripeTaxPro.Configure";

    /// <summary>
    /// Gets a name of the tax categories route
    /// </summary>
    public static string TaxCategoriesRouteName => "Admin.Catalog.TaxCategories";

    /// <summary>
    /// Gets the path of the tax categories view
    /// </summary>
    public static string TaxCategoriesView => "~/Plugins/Tax.StripeTax/Views/TaxCategories.cshtml";

    #endregion

    #region Attributes

    /// <summary>
    /// Gets an additional attribute of the order item to store a Tax code
    /// </summary>
    public static string TaxCodeAttribute => $"{SystemName}.TaxCode";

    /// <summary>
    /// Gets an additional attribute of the order item to store the tax calculation identifier
    /// </summary>
    public static string CalculationIdAttribute => $"{SystemName}.CalculationId";

    /// <summary>
    /// Gets an additional attribute of the order item to store the tax transaction identifier
    /// </summary>
    public static string TransactionIdAttribute => $"{SystemName}.TransactionId";

    /// <summary>
    /// Gets an additional attribute of the order item to store the amount reversed from tax calculation
    /// </summary>
    public static string ReversedAmountAttribute => $"{SystemName}.ReversedAmount";

    #endregion

    #region Caching

    /// <summary>
    /// Gets a key to store the tax rate in cache
    /// </summary>
    /// <remarks>
    /// {0} : customer id; {1} : tax category id; {2} : reserved; {3} : address line; {4} : city;
    /// {5} : state/province id; {6} : country id; {7} : postal code
    /// </remarks>
    public static CacheKey TaxRateCacheKey => new($"{SystemName}.TaxRateCacheKey.{{0}}-{{1}}-{{2}}-{{3}}-{{4}}-{{5}}-{{6}}-{{7}}");

    /// <summary>
    /// Gets a key to store the tax rate prefix in cache per customer (0 - customer id)
    /// </summary>
    /// <remarks>
    /// {0} : customer id
    /// </remarks>
    public static string TaxRateCacheKeyByCustomerPrefix => $"{SystemName}.TaxRateCacheKeyByCustomer.{{0}}";

    /// <summary>
    /// Gets a key prefix to clear every cached tax rate
    /// </summary>
    public static string TaxRateCacheKeyPrefix => $"{SystemName}.TaxRateCacheKey.";

    /// <summary>
    /// Gets a key to store the tax totals in cache (0 - customer id; 1 - request hash code)
    /// </summary>
    /// <remarks>
    /// {0} : customer id
    /// {1} : request hash code
    /// </remarks>
    public static CacheKey TaxTotalCacheKey => new($"{SystemName}.TaxTotalCacheKey.{{0}}-{{1}}");

    /// <summary>
    /// Gets a key prefix to clear every cached tax total
    /// </summary>
    public static string TaxTotalCacheKeyPrefix => $"{SystemName}.TaxTotalCacheKey.";

    /// <summary>
    /// Gets a key to store tax codes in cache (0 - request hash code)
    /// </summary>
    /// <remarks>
    /// {0} : request hash code
    /// </remarks>
    public static CacheKey TaxCodesCacheKey => new($"{SystemName}.TaxCodesCacheKey.{{0}}");

    /// <summary>
    /// Gets a key prefix to clear the cached tax codes
    /// </summary>
    public static string TaxCodesCacheKeyPrefix => $"{SystemName}.TaxCodesCacheKey.";

    /// <summary>
    /// Gets a duration in minutes to store the tax codes in cache
    /// </summary>
    public static int TaxCodesCacheTime => 60 * 24;

    #endregion

    #region Hide blocks

    /// <summary>
    /// Gets a name of the setting to hide the license block
    /// </summary>
    public static string HideLicenseBlock => $"{SystemName}.HideLicenseBlock";

    /// <summary>
    /// Gets a name of the setting to hide the general block
    /// </summary>
    public static string HideGeneralBlock => $"{SystemName}.HideGeneralBlock";

    /// <summary>
    /// Gets a name of the setting to hide the log block
    /// </summary>
    public static string HideLogBlock => $"{SystemName}.HideLogBlock";

    /// <summary>
    /// Gets a name of the setting to hide the test tax block
    /// </summary>
    public static string HideTestTaxBlock => $"{SystemName}.HideTestTaxBlock";

    /// <summary>
    /// Gets a name of the setting to hide the license debugging block
    /// </summary>
    public static string HideLicenseDebuggingBlock => $"{SystemName}.HideLicenseDebuggingBlock";

    #endregion
}
