/*
 * Collects the filters for searching tax transaction logs: a request type picked from a list of
 * options, and an optional creation date range.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.StripeTax.Models.Log;
public record TaxTransactionLogSearchModel : BaseSearchModel
{
    public TaxTransactionLogSearchModel()
    {
        // Starts empty rather than null, so the view can enumerate options before any are added.
        this.AvailableRequestTypes = new List<SelectListItem>();
    }

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.Search.RequestType")]
    public int RequestTypeId { get; set; }

    public IList<SelectListItem> AvailableRequestTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    #endregion
}
