/*
 * Maps TaxTransactionLog to the table name MelveVo_TaxTransactionLog, adds no column renames, and
 * builds a fresh dictionary on each access.
 */
using MelveVo.Plugin.Tax.StripeTax.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Tax.StripeTax.Data;

public class BaseNameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(TaxTransactionLog), "MelveVo_TaxTransactionLog" }
    };

    public Dictionary<(Type, string), string> ColumnName => [];
}
