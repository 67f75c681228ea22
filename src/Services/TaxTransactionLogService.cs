using MelveVo.Plugin.Tax.StripeTax.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Tax.StripeTax.Services;

/// <summary>
/// Represents the service of the tax transaction log
/// </summary>
public class TaxTransactionLogService
{
    #region Fields

    protected readonly IRepository<TaxTransactionLog> _taxTransactionLogRepository;

    #endregion

    #region Ctor

    public TaxTransactionLogService(IRepository<TaxTransactionLog> taxTransactionLogRepository)
    {
        _taxTransactionLogRepository = taxTransactionLogRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Insert a log entry
    /// </summary>
    /// <param name="taxTransactionLog">Log entry</param>
    public async Task InsertTaxTransactionLogAsync(TaxTransactionLog taxTransactionLog)
    {
        await _taxTransactionLogRepository.InsertAsync(taxTransactionLog);
    }

    /// <summary>
    /// Get the log entries, newest first
    /// </summary>
    /// <param name="requestTypeId">Request type identifier; 0 to get all</param>
    /// <param name="createdFromUtc">Created from (UTC); null to not filter</param>
    /// <param name="createdToUtc">Created before (UTC); null to not filter</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the page of log entries
    /// </returns>
    public async Task<IPagedList<TaxTransactionLog>> GetTaxTransactionLogsAsync(int requestTypeId = 0,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        return await _taxTransactionLogRepository.GetAllPagedAsync(query =>
        {
            if (requestTypeId > 0)
                query = query.Where(log => log.RequestTypeId == requestTypeId);
            if (createdFromUtc.HasValue)
                query = query.Where(log => log.CreatedDateUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(log => log.CreatedDateUtc < createdToUtc.Value);

            return query.OrderByDescending(log => log.CreatedDateUtc).ThenByDescending(log => log.Id);
        }, pageIndex, pageSize);
    }

    #endregion
}
