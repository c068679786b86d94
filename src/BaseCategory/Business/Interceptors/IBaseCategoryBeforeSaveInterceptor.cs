/*
 * Defines an ordered hook that receives the old and updated category entity before a save, plus
 * the application id and user.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.BaseCategory.Business.Interceptors
{
    public interface IBaseCategoryBeforeSaveInterceptor
    {

        Int32 Order { get; }

        Task Intercept(Guid applicationId, BaseCategoryEntity oldBaseCategory, BaseCategoryEntity updatedBaseCategory, RequestUser actor);

    }
}
