/*
 * Carries one logged tax request for display: its request kind, status code, URL, request and
 * response messages, the related customer and when the entry was created.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.StripeTax.Models.Log;
public record TaxTransactionLogModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Has no display-name attribute, unlike RequestType, so it gets no localized label.
    /// </summary>
    public int RequestTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.RequestType")]
    public string RequestType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.StatusCode")]
    public int StatusCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.Url")]
    public string Url { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.RequestMessage")]
    public string RequestMessage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.ResponseMessage")]
    public string ResponseMessage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.Customer")]
    public int? CustomerId { get; set; }

    /// <summary>
    /// Has no display-name attribute of its own.
    /// </summary>
    public string CustomerEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.StripeTax.Log.CreatedDate")]
    public DateTime CreatedDate { get; set; }

    #endregion
}
