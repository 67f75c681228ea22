namespace MelveVo.Plugin.Tax.StripeTax.Domain;

/// <summary>
/// Represents the tax total of a Stripe calculation
/// </summary>
public class StripeTaxTotal
{
    public string CalculationId { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    public decimal TaxTotal { get; set; }

    /// <summary>
    /// Gets or sets the tax amounts per rate (percent)
    /// </summary>
    public Dictionary<decimal, decimal> TaxRates { get; set; } = new();
}
