/*
 * Pairs two empty contracts with their classes, SignedUrlService and GoogleDriveSignedUrlProvider,
 * none of which has members.
 */
#nullable disable
namespace Melvolin.Core.Api.Services.SignedUrl;

public interface ISignedUrlService
{
}

public class SignedUrlService : ISignedUrlService
{
}

public interface ISignedUrlProvider
{
}

public class GoogleDriveSignedUrlProvider : ISignedUrlProvider
{
}
