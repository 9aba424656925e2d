/*
 * Kinds of change notification. Truncate is zero and each later member counts up by one.
 * AlreadyChanged, Unknown and OfflineChanges have fixed values outside that run.
 */
namespace ZENMETRA.DAL.Dependency.Enums
{
    public enum DependencyNotificationInfo
    {
        AlreadyChanged = -2,
        Unknown = -1,
        Truncate = 0,
        Insert,
        Update,
        Delete,
        Drop,
        Alter,
        Restart,
        Error,
        Query,
        Invalid,
        Options,
        Isolation,
        Expired,
        Resource,
        PreviousFire,
        TemplateLimit,
        Merge,
        CriteriaError,
        OfflineChanges = 99
    }
}
