/*
 * Implements all four interceptor interfaces so one class can stand in for any hook kind. Each
 * Intercept call appends a line to the list handed in, and Order is the value the service sorts
 * hooks by.
 */
using GALREVAN.BaseCategory.Business.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.BackEnd.Tests;

/// <summary>
/// A hook of any kind that writes each call into a shared log.
/// </summary>
public class RecordingHook : IBaseCategoryBeforeSaveInterceptor, IBaseCategoryAfterSavedInterceptor,
    IBaseCategoryBeforeDeletedInterceptor, IBaseCategoryAfterDeletedInterceptor
{
    private readonly string _name;
    private readonly List<string> _log;

    public RecordingHook(string name, int order, List<string> log)
    {
        _name = name;
        Order = order;
        _log = log;
    }

    public int Order { get; }

    public Task Intercept(Guid applicationId, BaseCategoryEntity oldBaseCategory, BaseCategoryEntity updatedBaseCategory, RequestUser actor)
    {
        // A missing old category leaves the tail empty, e.g. "before-save 1 comics old:".
        _log.Add($"{_name} {updatedBaseCategory.Code} old:{oldBaseCategory?.Name}");
        return Task.CompletedTask;
    }

    public Task Intercept(Guid applicationId, BaseCategoryEntity deletedBaseCategory, RequestUser actor)
    {
        // The delete overload logs only the name and code, e.g. "before-delete books".
        _log.Add($"{_name} {deletedBaseCategory.Code}");
        return Task.CompletedTask;
    }
}
