using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.StripeTax.Models.Tax;

/// <summary>
/// Represents a page of tax categories with their Stripe tax codes
/// </summary>
public record TaxCategoryListModel : BasePagedListModel<TaxCategoryModel>
{
}
