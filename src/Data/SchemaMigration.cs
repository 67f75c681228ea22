/*
 * Installation migration that creates the TaxTransactionLog table after dropping any existing one.
 * Rollback only drops the table.
 */
using FluentMigrator;
using MelveVo.Plugin.Tax.StripeTax.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Tax.StripeTax.Data;

[NopMigration("2026/09/12 12:02:02:1405091", "MelveVo.StripeTax base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    #region Methods

    public override void Up()
    {
        Cleanup();

        Create.TableFor<TaxTransactionLog>();
    }

    public override void Down()
    {
        Cleanup();
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The table name is resolved through NameCompatibilityManager rather than written out here.
    /// The table counts as present only when its CreatedOn column exists, and it is deleted only
    /// then.
    /// </summary>
    private void Cleanup()
    {
        var logTableName = NameCompatibilityManager.GetTableName(typeof(TaxTransactionLog));
        var logTable = Schema.Table(logTableName);

        if (logTable.Column(nameof(TaxTransactionLog.CreatedOn)).Exists())
            Delete.Table(logTableName);
    }

    #endregion
}
