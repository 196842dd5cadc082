/*
 * Declares SMS and email service interfaces, both without members; MessageService implements both.
 */
#nullable disable
namespace Melvolin.Core.Business.Services.Interfaces;

public interface ISmsService
{
}

public interface IEmailService
{
}
