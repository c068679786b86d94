namespace GALREVAN.Framework.Constants;

public static class Constants
{
    public static class UserConstants
    {
        /// <summary>
        /// The user that calls made by the system itself run as.
        /// </summary>
        public static readonly Guid InternalSystemUserId = new Guid("00000000-0000-0000-0000-000000000001");
    }
}
