/*
 * Declares the handler signature that receives a sender object and the generic notification
 * arguments.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Base
{
    public delegate void ChangeDataEvent(object sender, GenericNotificationEventArgs e);
}
