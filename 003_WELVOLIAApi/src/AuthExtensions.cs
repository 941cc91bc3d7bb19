/*
 * Adds an endpoint filter that checks the current user's role against a named permission, plus
 * helpers that build problem-detail results with 400, 409 or 404 status codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

public static class AuthExtensions
{
    public static TBuilder Requires<TBuilder>(this TBuilder builder, string permission)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (ctx, next) =>
        {
            var user = ctx.HttpContext.RequestServices.GetRequiredService<WELVOLIA.Infrastructure.ICurrentUser>();
            // The current user is resolved per request from the request's service scope, and the
            // filter returns 403 before the endpoint runs when the role lacks the permission.
            if (!Permissions.Has(user.Role, permission))
                return Results.Problem("Bu işlem için yetkiniz yok.", statusCode: 403);
            return await next(ctx);
        });

    public static IResult Bad(string message) => Results.Problem(message, statusCode: 400);
    public static IResult Conflict(string message) => Results.Problem(message, statusCode: 409);
    public static IResult Missing(string what) => Results.Problem(what + " bulunamadı.", statusCode: 404);
}
