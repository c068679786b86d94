using GALREVAN.BaseService.Entities;

namespace GALREVAN.Framework.Entities.Extensions;

public static class CompletePathExtensions
{
    /// <summary>
    /// CompletePath, CompleteCode and CompleteName become the parent's followed by the category's
    /// own id, code and name, joined by '/'. A null parent makes the category a root.
    /// </summary>
    public static void FillCompletePathInfo(this BaseCategoryEntity category, BaseCategoryEntity parent)
    {
        category.CompletePath = JoinPath(parent?.CompletePath, category.Id.ToString());
        category.CompleteCode = JoinPath(parent?.CompleteCode, category.Code);
        category.CompleteName = JoinPath(parent?.CompleteName, category.Name);
    }

    /// <summary>
    /// Fills the categories below parent. Each takes its own parent from the sequence when it is
    /// there, else parent; parents must come before their children, as in tree (c_left) order.
    /// </summary>
    public static void FillCompletePathInfo(this IEnumerable<BaseCategoryEntity> categories, BaseCategoryEntity parent)
    {
        foreach (var category in categories)
        {
            var ownParent = categories.FirstOrDefault(x => x.Id == category.ParentId) ?? parent;
            category.FillCompletePathInfo(ownParent);
        }
    }

    private static string JoinPath(string parentPath, string value)
    {
        return string.IsNullOrEmpty(parentPath) ? value : $"{parentPath}/{value}";
    }
}
