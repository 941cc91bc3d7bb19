/*
 * Provides an IServiceCollection extension that registers nothing and returns the same collection,
 * so calls can chain.
 */
namespace WELVOLIA.Application;

using Microsoft.Extensions.DependencyInjection;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        return services;
    }
}
