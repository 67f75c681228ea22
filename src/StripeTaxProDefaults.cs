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
    /// Gets a key to store the tax rate in cache (0 - address hash code; 1 - tax code)
    /// </summary>
    /// <remarks>
    /// {0} : address hash code
    /// {1} : tax code
    /// </remarks>
    public static CacheKey TaxRateCacheKey => new($"{SystemName}.TaxRateCacheKey.{{0}}-{{1}}");

    /// <summary>
    /// Gets a key to store the tax rate prefix in cache per customer (0 - customer id)
    /// </summary>
    /// <remarks>
    /// {0} : customer id
    /// </remarks>
    public static string TaxRateCacheKeyByCustomerPrefix => $"{SystemName}.TaxRateCacheKeyByCustomer.{{0}}";

    /// <summary>
    /// Gets a key to store the tax rate prefix in cache (0 - address hash code; 1 - tax code)
    /// </summary>
    /// <remarks>
    /// {0} : address hash code
    /// {1} : tax code
    /// </remarks>
    public static string TaxRateCacheKeyPrefix => $"{SystemName}.TaxRateCacheKey.{{0}}-{{1}}";

    /// <summary>
    /// Gets a key to store the tax totals in cache (0 - transaction amount hash code)
    /// </summary>
    /// <remarks>
    /// {0} : transaction amount hash code
    /// </remarks>
    public static CacheKey TaxTotalCacheKey => new($"{SystemName}.TaxTotalCacheKey.{{0}}");

    /// <summary>
    /// Gets a key to store the tax totals prefix in cache
    /// </summary>
    /// <remarks>
    /// {0} : transaction amount hash code
    /// </remarks>
    public static string TaxTotalCacheKeyPrefix => $"{SystemName}.TaxTotalCacheKey.{{0}}";

    /// <summary>
    /// Gets a key to store tax codes in cache (0 - request hash code)
    /// </summary>
    /// <remarks>
    /// {0} : request hash code
    /// </remarks>
    public static CacheKey TaxCodesCacheKey => new($"{SystemName}.TaxCodesCacheKey.{{0}}");

    /// <summary>
    /// Gets a key to store tax codes prefix in cache
    /// </summary>
    /// <remarks>
    /// {0} : request hash code
    /// </remarks>
    public static string TaxCodesCacheKeyPrefix => $"{SystemName}.TaxCodesCacheKey.{{0}}";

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
