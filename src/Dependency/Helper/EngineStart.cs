/*
 * Handler signature that receives only the sender object.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void EngineStart(object sender);
}
