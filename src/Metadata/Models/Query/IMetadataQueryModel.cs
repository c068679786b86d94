namespace GALREVAN.Metadata.Models.Query;

/// <summary>
/// A query model that can filter its entities by their metadata.
/// </summary>
public interface IMetadataQueryModel
{
    List<MetadataQueryItem> MetaDataQueries { get; }
}
