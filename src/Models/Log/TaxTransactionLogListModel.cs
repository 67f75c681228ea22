/*
 * Holds one page of tax transaction log entries, built on the framework's paged list base.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.StripeTax.Models.Log;
public record TaxTransactionLogListModel : BasePagedListModel<TaxTransactionLogModel>
{
}
