/*
 * Handler signature that carries a sender, the notification kind and an NDepChangeItemPkList of
 * the changed items.
 */
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void CacheDataChangeOccure(object sender, DependencyNotificationInfo notificationInfo, NDepChangeItemPkList changeItems);
}
