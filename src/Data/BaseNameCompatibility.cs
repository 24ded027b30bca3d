/*
 * Maps the two plugin entity types to table names equal to their class names, and overrides no
 * column names.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.Gorgias.Data;

public class BaseNameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(GorgiasCustomerSync), nameof(GorgiasCustomerSync) },
        { typeof(GorgiasLog), nameof(GorgiasLog) }
    };

    public Dictionary<(Type, string), string> ColumnName => new();
}
