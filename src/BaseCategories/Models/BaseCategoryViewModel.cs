/*
 * How a category is shown to callers, with typed status, ACL, metadata and labels instead of the
 * entity's raw columns. Parent and Children carry the tree form.
 */
using GALREVAN.BaseService.Entities.Enums;

namespace GALREVAN.BaseCategories.Models;

public class BaseCategoryViewModel
{
    public Guid Id { get; set; }
    public string Type { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Detail { get; set; }
    public string Description { get; set; }
    public string CompletePath { get; set; }
    public string CompleteCode { get; set; }
    public string CompleteName { get; set; }
    public int? Order { get; set; }
    public BaseCategoryStatus StatusObj { get; set; }
    public string ImageUrl { get; set; }
    public bool IsActive { get; set; }
    public List<string> ACLObject { get; set; }
    public Dictionary<string, string> MetadataContentObjs { get; set; }
    public string MetaContentType { get; set; }
    public List<string> LabelsObjs { get; set; }
    public Guid? ParentId { get; set; }
    public BaseCategoryViewModel Parent { get; set; }
    /// <summary>
    /// PrintTree walks this list without a null check, so leaves need an empty list.
    /// </summary>
    public List<BaseCategoryViewModel> Children { get; set; }
}
