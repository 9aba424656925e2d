/*
 * Handler signature that receives a subscriber callback and is named for logging out.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void LogoutEvent(IGenericDependencyCallBack callBack);
}
