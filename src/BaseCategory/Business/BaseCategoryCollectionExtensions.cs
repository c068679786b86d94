/*
 * Adds the base category repository and service to a dependency injection container as scoped
 * registrations, so each scope shares one instance of each.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.BaseCategory.Business
{
    public static class BaseCategoryCollectionExtensions
    {
        public static IServiceCollection RegisterBaseCategoryComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IBaseCategoryRepository, BaseCategoryRepository>();
            services.AddScoped<IBaseCategoryService, BaseCategoryService>();
            // Returning the same collection lets callers chain further registrations.
            return services;
        }
    }
}
