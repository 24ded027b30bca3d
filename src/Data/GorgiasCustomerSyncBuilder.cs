/*
 * Maps the GorgiasCustomerSync entity to its table. It overrides three string columns (Email,
 * ExternalId, PayloadHash), giving each a length from GorgiasDefaults and making it nullable.
 * Other properties keep the base builder's default mapping.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Gorgias.Data
{
    public class GorgiasCustomerSyncBuilder : NopEntityBuilder<GorgiasCustomerSync>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            table
                .WithColumn(nameof(GorgiasCustomerSync.Email)).AsString(GorgiasDefaults.MaxEmailLength).Nullable()
                .WithColumn(nameof(GorgiasCustomerSync.ExternalId)).AsString(GorgiasDefaults.MaxExternalIdLength).Nullable()
                .WithColumn(nameof(GorgiasCustomerSync.PayloadHash)).AsString(GorgiasDefaults.HashLength).Nullable();
        }
    }
}
