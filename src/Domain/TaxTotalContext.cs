using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Tax.StripeTax.Domain;

/// <summary>
/// Represents the tax address and checkout state of a customer's cart
/// </summary>
public class TaxTotalContext
{
    public Address TaxAddress { get; set; }

    /// <summary>
    /// Gets or sets the Stripe address source (shipping_address or billing_address)
    /// </summary>
    public string AddressSource { get; set; }

    public bool RequiresShipping { get; set; }

    public bool PickupPointSelected { get; set; }

    public bool ShippingMethodSelected { get; set; }

    public bool IsTaxAddressEntered { get; set; }

    public bool IsCheckoutDataComplete { get; set; }
}
