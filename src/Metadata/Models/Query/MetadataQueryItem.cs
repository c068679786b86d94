namespace GALREVAN.Metadata.Models.Query;

/// <summary>
/// A condition on one metadata field: the field must equal Value.
/// </summary>
public class MetadataQueryItem
{
    public string Field { get; set; }
    public string Value { get; set; }
}
