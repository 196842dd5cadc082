#nullable disable
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Entities.Base;

public interface IBaseEntity : IKey
{
    bool IsBin { get; set; }
    bool Deleted { get; set; }
}
