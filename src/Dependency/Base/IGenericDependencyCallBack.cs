/*
 * Describes a subscriber with a Guid id, an entity name, criteria text and settings, and exposes
 * OnChange next to an OnChangeData event that take the same notification arguments.
 */
using System;
using ZENMETRA.DAL.Dependency.DTO;

namespace ZENMETRA.DAL.Dependency.Base
{
   public interface IGenericDependencyCallBack
    {
       Guid SubscriberId { get; }
       string EntityName { get; }
       string Criteria { get; }
       NDbDependencySettings Settings { get; }
       event ChangeDataEvent OnChangeData;
       void OnChange(GenericNotificationEventArgs e);
    }
}
