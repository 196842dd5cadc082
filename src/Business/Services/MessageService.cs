/*
 * Implements both the SMS and email service interfaces, neither of which declares members.
 */
#nullable disable
using Melvolin.Core.Business.Services.Interfaces;

namespace Melvolin.Core.Business.Services;

public class MessageService : ISmsService, IEmailService
{
}
