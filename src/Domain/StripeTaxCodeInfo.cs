namespace MelveVo.Plugin.Tax.StripeTax.Domain;

/// <summary>
/// Represents a Stripe tax code
/// </summary>
public class StripeTaxCodeInfo
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }
}
