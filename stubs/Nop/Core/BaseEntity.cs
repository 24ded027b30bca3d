// Stand-in for nopCommerce (Nop.Core): the base of every stored entity.
namespace Nop.Core;

/// <summary>Base class for entities</summary>
public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
