/*
 * Handler signature that takes a subscriber callback. Its name ties it to the point after a
 * subscription.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void AfterSubscriptionEvent(IGenericDependencyCallBack callBack);
}
