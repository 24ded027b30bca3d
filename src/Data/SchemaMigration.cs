/*
 * Builds the plugin schema in two directions. Up creates the customer-sync and log tables, then
 * six nonclustered indexes, and adds each table or index only when it is absent, so rerunning Up
 * on a partly built schema fills in only what is missing. Down drops the log table and then the
 * customer-sync table, skipping any table that does not exist.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.Gorgias.Data
{
    /// <summary>Creates the plugin tables and indexes.</summary>
    [NopMigration("2026/10/24 20:42:06:6650056", "MelveVo.Gorgias base schema")]
    public class SchemaMigration : Migration
    {
        /// <summary>
        /// Up checks for each index by this exact name, so an index that exists under another name
        /// is not detected and a second one is created.
        /// </summary>
        const string _customerSyncCustomerIdIndex = "IX_ZENDATRA_GRG_CustomerSync_CustomerId";
        const string _customerSyncStoreStatusIndex = "IX_ZENDATRA_GRG_CustomerSync_StoreId_StatusId";
        const string _customerSyncEmailIndex = "IX_ZENDATRA_GRG_CustomerSync_Email";
        const string _logCreatedOnIndex = "IX_ZENDATRA_GRG_Log_CreatedOnUtc";
        const string _logOrderIdIndex = "IX_ZENDATRA_GRG_Log_OrderId";
        const string _logCustomerIdIndex = "IX_ZENDATRA_GRG_Log_CustomerId";

        /// <summary>
        /// Recomputed on each access from the entity type, so Up and Down resolve the same table
        /// names as the entity mapping.
        /// </summary>
        static string CustomerSyncTable => NameCompatibilityManager.GetTableName(typeof(GorgiasCustomerSync));
        static string LogTable => NameCompatibilityManager.GetTableName(typeof(GorgiasLog));

        public override void Up()
        {
            if (!Schema.Table(CustomerSyncTable).Exists())
                this.TableFor<GorgiasCustomerSync>();

            if (!Schema.Table(LogTable).Exists())
                this.TableFor<GorgiasLog>();

            // Unique on CustomerId, so each customer has at most one sync row and a duplicate
            // insert fails. If the table already holds duplicate CustomerIds, creating this index
            // fails.
            if (!Schema.Table(CustomerSyncTable).Index(_customerSyncCustomerIdIndex).Exists())
                Create.Index(_customerSyncCustomerIdIndex).OnTable(CustomerSyncTable).OnColumn(nameof(GorgiasCustomerSync.CustomerId)).Ascending().WithOptions().Unique().WithOptions().NonClustered();

            // Composite index ordered StoreId then StatusId, so it serves filters on the store
            // alone or on store and status together.
            if (!Schema.Table(CustomerSyncTable).Index(_customerSyncStoreStatusIndex).Exists())
                Create.Index(_customerSyncStoreStatusIndex).OnTable(CustomerSyncTable).OnColumn(nameof(GorgiasCustomerSync.StoreId)).Ascending().OnColumn(nameof(GorgiasCustomerSync.StatusId)).Ascending().WithOptions().NonClustered();

            if (!Schema.Table(CustomerSyncTable).Index(_customerSyncEmailIndex).Exists())
                Create.Index(_customerSyncEmailIndex).OnTable(CustomerSyncTable).OnColumn(nameof(GorgiasCustomerSync.Email)).Ascending().WithOptions().NonClustered();

            // Descending, so the newest CreatedOnUtc values come first in the index.
            if (!Schema.Table(LogTable).Index(_logCreatedOnIndex).Exists())
                Create.Index(_logCreatedOnIndex).OnTable(LogTable).OnColumn(nameof(GorgiasLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();

            if (!Schema.Table(LogTable).Index(_logOrderIdIndex).Exists())
                Create.Index(_logOrderIdIndex).OnTable(LogTable).OnColumn(nameof(GorgiasLog.OrderId)).Ascending().WithOptions().NonClustered();

            if (!Schema.Table(LogTable).Index(_logCustomerIdIndex).Exists())
                Create.Index(_logCustomerIdIndex).OnTable(LogTable).OnColumn(nameof(GorgiasLog.CustomerId)).Ascending().WithOptions().NonClustered();
        }

        /// <summary>
        /// The indexes are not dropped separately because each one is removed with its table.
        /// </summary>
        public override void Down()
        {
            if (Schema.Table(LogTable).Exists())
                Delete.Table(LogTable);

            if (Schema.Table(CustomerSyncTable).Exists())
                Delete.Table(CustomerSyncTable);
        }
    }
}
