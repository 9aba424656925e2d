/*
 * Internal two-state value naming a listen or an unlisten action.
 */
namespace ZENMETRA.DAL.Dependency.Base
{
    internal enum PostgreNotificationStatus
    {
        listen, unlisten
    }
}
