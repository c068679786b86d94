/*
 * Filter and paging inputs for listing categories. Implementing IMetadataQueryModel lets
 * MetaDataQueries go to BuildMetadataQuery, which makes each item a JSON_VALUE equality on the
 * MetadataContent column.
 */
using GALREVAN.BaseService.Entities.Enums;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.BaseCategories.Models;

public class BaseCategoryQueryModel : IMetadataQueryModel
{
    public int? CurrentPage { get; set; }
    public int? PageSize { get; set; }
    /// <summary>
    /// "+Field", "-Field" or "Field"; blank means tree order.
    /// </summary>
    public string Sort { get; set; }
    public string Type { get; set; }
    public List<string> ExcludeTypes { get; set; }
    public Guid? Id { get; set; }
    public IEnumerable<Guid> ListId { get; set; }
    public Guid? ParentId { get; set; }
    public bool? IsActive { get; set; }
    public BaseCategoryStatus? StatusObj { get; set; }
    public Guid? StatusId { get; set; }
    public Guid? ManagementId { get; set; }
    public string FullTextSearch { get; set; }
    public List<string> ListTextSearch { get; set; }
    public string Detail { get; set; }
    public string ACLObjectId { get; set; }
    public List<string> ACLObjectIds { get; set; }
    public string ACLObjectCode { get; set; }
    public List<string> ACLObjectCodes { get; set; }
    /// <summary>
    /// Items are joined by AND, so a row must match all of them; a null or empty list adds no
    /// condition.
    /// </summary>
    public List<MetadataQueryItem> MetaDataQueries { get; set; }
}
