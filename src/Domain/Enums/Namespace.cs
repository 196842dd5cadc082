// LingoClientService imports this namespace; its enums (StateCode, DBOperationType, ...) come with the controllers.
namespace Melvolin.Core.Domain.Enums
{
}
