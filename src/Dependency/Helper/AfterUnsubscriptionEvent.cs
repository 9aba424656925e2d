/*
 * Handler signature that takes a subscriber callback. Its name ties it to the point after an
 * unsubscription.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void AfterUnsubscriptionEvent(IGenericDependencyCallBack callBack);
}
