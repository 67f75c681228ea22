namespace MelveVo.Plugin.Tax.StripeTax.Models.Tax;

/// <summary>
/// Represents a tax category with its Stripe tax code
/// </summary>
public record TaxCategoryModel : Nop.Web.Areas.Admin.Models.Tax.TaxCategoryModel
{
    #region Properties

    public string StripeTaxCode { get; set; }

    public string TaxCodeName { get; set; }

    public string TaxCodeDescription { get; set; }

    #endregion
}
