/*
 * Defines a hook that receives both the old and the updated category entity, the application id
 * and the requesting user.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.BaseCategory.Business.Interceptors
{
    public interface IBaseCategoryAfterSavedInterceptor
    {

        Int32 Order { get; }

        Task Intercept(Guid applicationId, BaseCategoryEntity oldBaseCategory, BaseCategoryEntity updatedBaseCategory, RequestUser actor);

    }
}
