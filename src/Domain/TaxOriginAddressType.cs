namespace MelveVo.Plugin.Tax.StripeTax.Domain;

/// <summary>
/// Represents the address that goods and services are shipped from
/// </summary>
public enum TaxOriginAddressType
{
    /// <summary>
    /// The shipping origin address of the shipping settings
    /// </summary>
    ShippingOrigin = 0,

    /// <summary>
    /// The default tax address of the tax settings
    /// </summary>
    DefaultTaxAddress = 1,

    /// <summary>
    /// The head office set up in the Stripe account
    /// </summary>
    StripeHeadOffice = 2
}
