using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.BaseService.Entities.Enums;

namespace GALREVAN.BaseService.Entities;

/// <summary>
/// A category row. The mapped properties are the columns that BaseCategoryRepository selects in its
/// raw SQL; the not-mapped ones are typed views over the stored JSON and status values.
/// </summary>
public class BaseCategoryEntity
{
    public Guid Id { get; set; }
    public string Type { get; set; }
    [Column("Alias")]
    public string Code { get; set; }
    public string Name { get; set; }
    public Guid? ParentId { get; set; }
    [Column("ParentPath")]
    public string CompletePath { get; set; }
    public string CompleteCode { get; set; }
    public string CompleteName { get; set; }
    public string DisplayName { get; set; }
    public string Detail { get; set; }
    public string Description { get; set; }
    [Column("SortOrder")]
    public int? Order { get; set; }
    public byte Status { get; set; }
    public bool IsDeleted { get; set; }
    public string ImageUrl { get; set; }
    public int c_left { get; set; }
    public int c_right { get; set; }
    public int c_level { get; set; }
    public string ACL { get; set; }
    public string MetadataContent { get; set; }
    public string MetaContentType { get; set; }
    public string LabelsJson { get; set; }
    public bool IsActive { get; set; }
    public Guid CreatedByUserId { get; set; }
    public Guid LastModifiedByUserId { get; set; }
    public DateTime LastModifiedOnDate { get; set; }
    public DateTime CreatedOnDate { get; set; }
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// Ids and codes of the objects allowed to see the category, stored in ACL.
    /// </summary>
    [NotMapped]
    public List<string> ACLObject
    {
        get => FromJson<List<string>>(ACL);
        set => ACL = ToJson(value);
    }

    /// <summary>
    /// Metadata field to value, stored in MetadataContent as a JSON object.
    /// </summary>
    [NotMapped]
    public Dictionary<string, string> MetadataContentObjs
    {
        get => FromJson<Dictionary<string, string>>(MetadataContent);
        set => MetadataContent = ToJson(value);
    }

    [NotMapped]
    public List<string> LabelsObjs
    {
        get => FromJson<List<string>>(LabelsJson);
        set => LabelsJson = ToJson(value);
    }

    [NotMapped]
    public BaseCategoryStatus StatusObj
    {
        get => (BaseCategoryStatus)Status;
        set => Status = (byte)value;
    }

    private static T FromJson<T>(string json)
    {
        return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json);
    }

    private static string ToJson<T>(T value)
    {
        return value == null ? null : JsonSerializer.Serialize(value);
    }
}
