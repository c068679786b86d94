/*
 * Defines an ordered hook that receives the category being deleted, its application id and the
 * requesting user.
 */
using GALREVAN.Framework.Business;
using System;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.BaseCategory.Business.Interceptors
{
    public interface IBaseCategoryBeforeDeletedInterceptor
    {

        Int32 Order { get; }

        Task Intercept(Guid applicationId, BaseCategoryEntity deletedBaseCategory, RequestUser actor);

    }
}
