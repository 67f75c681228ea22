/*
 * Holds the tax category search state, with an empty model for adding a category and a list of tax
 * codes to pick from.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.StripeTax.Models.Tax;

public record TaxCategorySearchModel : BaseSearchModel
{
    public TaxCategorySearchModel()
    {
        // Both are created here so neither is null when the view binds them.
        this.AddTaxCategory = new TaxCategoryModel();
        this.AvailableTaxCodes = new List<SelectListItem>();
    }

    #region Properties

    public TaxCategoryModel AddTaxCategory { get; set; }
    public IList<SelectListItem> AvailableTaxCodes { get; set; }

    #endregion
}
