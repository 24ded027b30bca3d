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
                .WithColumn(nameof(GorgiasCustomerSync.ExternalId)).AsString(255).Nullable()
                .WithColumn(nameof(GorgiasCustomerSync.ContactExternalId)).AsString(100).Nullable()
                .WithColumn(nameof(GorgiasCustomerSync.LastResult)).AsString(64).Nullable();
        }
    }
}
