/*
 * Handler signature that receives a subscriber callback and must assign its out dictionary, which
 * maps each header name to a list of values.
 */
using System.Collections.Generic;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    public delegate void LoginEvent(IGenericDependencyCallBack callBack, out Dictionary<string, List<string>> headerParams);
}
