/*
 * Maps the GorgiasLog entity to its table. Only AgentEmail is overridden, as a nullable string
 * capped at GorgiasDefaults.MaxEmailLength; other columns keep the default mapping.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Gorgias.Data
{
    public class GorgiasLogBuilder : NopEntityBuilder<GorgiasLog>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            table
                .WithColumn(nameof(GorgiasLog.AgentEmail)).AsString(GorgiasDefaults.MaxEmailLength).Nullable();
        }
    }
}
