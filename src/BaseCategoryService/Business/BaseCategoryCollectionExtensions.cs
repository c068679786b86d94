/*
 * Adds the base category repository and service to the dependency injection container in one
 * chained call on IServiceCollection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseCategoryService.Business;

namespace GALREVAN.BaseCategoryService.Business
{
    public static class BaseCategoryCollectionExtensions
    {
        public static IServiceCollection RegisterBaseCategoryComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // Transient registration creates a new instance each time either interface is
            // resolved.
            services.AddTransient<IBaseCategoryRepository, BaseCategoryRepository>();
            services.AddTransient<IBaseCategoryService, BaseCategoryService>();

            return services;
        }
    }
}
