using System.Text.Json;

namespace GALREVAN.Framework.Common.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// A deep copy through JSON, of one object or of a sequence of them.
    /// </summary>
    public static T Clone<T>(this T source)
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source));
    }
}
