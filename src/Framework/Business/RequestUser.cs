namespace GALREVAN.Framework.Business;

/// <summary>
/// Who makes a request, and in which application.
/// </summary>
public class RequestUser
{
    public Guid ApplicationId { get; set; }
    public Guid UserId { get; set; }
    public bool IsSuperUser { get; set; }
}
