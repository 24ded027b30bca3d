// Stand-in for nopCommerce (Nop.Core.Configuration): marks a settings class.
namespace Nop.Core.Configuration;

/// <summary>Marker of a settings class, stored as settings by the setting service</summary>
public partial interface ISettings
{
}
