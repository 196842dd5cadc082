// Stands in for Microsoft Graph GET /v1.0/me (the signed-in user's profile) as AzureUserProfileService calls it.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Melvolin.Core.Api.Stubs;

public record GraphUser(string Token, string Mail);

public static class GraphStub
{
    /// <summary>
    /// Mail per bearer token; a null mail is a profile without one.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> Mails = new();

    /// <summary>
    /// POST /graph/users stores a token's mail; GET /v1.0/me answers it for the request's bearer token, 401 for an unknown token.
    /// </summary>
    public static IEndpointRouteBuilder MapGraph(this IEndpointRouteBuilder app)
    {
        app.MapPost("/graph/users", (GraphUser user) =>
        {
            Mails[user.Token] = user.Mail;
            return Results.Created("/v1.0/me", user);
        });
        app.MapGet("/v1.0/me", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
            return token != null && Mails.TryGetValue(token, out var mail)
                ? Results.Json(new Dictionary<string, string> { ["mail"] = mail })
                : Results.Unauthorized();
        });
        return app;
    }
}
