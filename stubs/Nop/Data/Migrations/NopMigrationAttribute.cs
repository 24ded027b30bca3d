// Stand-in for nopCommerce (Nop.Data.Migrations): a migration versioned by its date.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public partial class NopMigrationAttribute : MigrationAttribute
{
    /// <param name="dateTime">Date of the migration, "yyyy/MM/dd HH:mm:ss:fffffff"; its ticks are the version</param>
    public NopMigrationAttribute(string dateTime, string description)
        : base(GetVersion(dateTime), description)
    {
    }

    protected static long GetVersion(string dateTime)
        => DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks;
}
