using Nop.Core;

namespace MelveVo.Plugin.Tax.StripeTax.Domain;

/// <summary>
/// Represents a Stripe request written to the tax transaction log
/// </summary>
public class TaxTransactionLog : BaseEntity
{
    #region Properties

    /// <summary>
    /// Gets or sets the request type identifier (see <see cref="TaxRequestType"/>)
    /// </summary>
    public int RequestTypeId { get; set; }

    /// <summary>
    /// Gets or sets the HTTP status code of the response
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the endpoint (with the Stripe request id)
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Gets or sets the request body
    /// </summary>
    public string RequestMessage { get; set; }

    /// <summary>
    /// Gets or sets the response body
    /// </summary>
    public string ResponseMessage { get; set; }

    /// <summary>
    /// Gets or sets the customer identifier
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the date and time (UTC) of the request
    /// </summary>
    public DateTime CreatedDateUtc { get; set; }

    /// <summary>
    /// Gets or sets the creation date of the entry (the column the schema migration looks for)
    /// </summary>
    public DateTime? CreatedOn { get; set; }

    #endregion
}
