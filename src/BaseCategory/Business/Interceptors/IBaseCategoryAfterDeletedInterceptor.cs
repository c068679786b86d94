/*
 * Defines a hook that receives a deleted category entity, its application id and the requesting
 * user, plus an Order value.
 */
using GALREVAN.Framework.Business;
using System;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.BaseCategory.Business.Interceptors
{
    public interface IBaseCategoryAfterDeletedInterceptor
    {

        Int32 Order { get; }

        Task Intercept(Guid applicationId, BaseCategoryEntity deletedBaseCategory, RequestUser actor);

    }
}
