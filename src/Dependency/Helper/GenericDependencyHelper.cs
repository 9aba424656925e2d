using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Helper
{
    /// <summary>
    ///     Generic Dependency manager. Manages subscription/unsubscription and notification
    /// </summary>
    public static class GenericDependencyHelper
    {
        /// <summary>
        ///     After subscription event raised
        /// </summary>
        public static AfterSubscriptionEvent AfterSubscription;
        /// <summary>
        ///     After unsubscription event raised
        /// </summary>
        public static AfterUnsubscriptionEvent AfterUnsubscription;
        /// <summary>
        ///     Is alive event raised
        /// </summary>
        public static IsAliveEvent IsAlive;
        /// <summary>
        ///     Login event raised before calling the resource service, supplies header parameters
        /// </summary>
        public static LoginEvent Login;
        /// <summary>
        ///     Logout event raised after calling the resource service
        /// </summary>
        public static LogoutEvent Logout;

        /// <summary>
        ///     Subscribes to database with the callBack class
        /// </summary>
        /// <param name="callBack"></param>
        /// <returns></returns>
        public static bool Subscribe(IGenericDependencyCallBack callBack)
        {
            // A null callback returns false without reaching the manager or raising
            // AfterSubscription.
            if (callBack.NotAssigned())
            {
                return false;
            }
            var result = GenericDependencyManager.Instance().Internal_Subscribe(callBack);
            // AfterSubscription fires only for a new subscriber id. Subscribing an id that is
            // already registered returns false and keeps the existing callback.
            if (result 
                && AfterSubscription.Assigned())
            {
                AfterSubscription(callBack);
            }
            return result;
        }

        /// <summary>
        ///     Unsubscribes subscription by the callBack class
        /// </summary>
        /// <param name="callBack"></param>
        /// <returns></returns>
        public static bool Unsubscribe(IGenericDependencyCallBack callBack)
        {
            if (callBack.NotAssigned())
            {
                return false;
            }
            var result = GenericDependencyManager.Instance().Internal_Unsubscribe(callBack);
            // AfterUnsubscription fires only when an entry with this subscriber id was actually
            // removed.
            if (result 
                && AfterUnsubscription.Assigned())
            {
                AfterUnsubscription(callBack);
            }
            return result;

        }

        /// <summary>
        ///     Unsubscribes all subscriptions
        /// </summary>
        public static void UnsubscribeAll()
        {
            // No AfterUnsubscription is raised for the entries removed here.
            GenericDependencyManager.Instance().Internal_UnsubscribeAll();
        }

        /// <summary>
        ///     Called when a change occured in the given database dependency
        /// </summary>
        /// <param name="subscriberId"></param>
        /// <param name="info"></param>
        /// <param name="changedItems"></param>
        /// <param name="additionalInfo"></param>
        public static void ChangeOccured(Guid subscriberId, DependencyNotificationInfo info, DataTable changedItems, string additionalInfo)
        {
            // The id is only used to find the subscriber's entity name. Every subscriber on that
            // entity is then notified, not just this one, and an unknown id is ignored.
            GenericDependencyManager.Instance().ChangeOccured(subscriberId, info, changedItems, additionalInfo);
        }

        /// <summary>
        ///     Called when a change occured in the given table name
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="info"></param>
        /// <param name="changedItems"></param>
        /// <param name="additionalInfo"></param>
        public static void ChangeOccured(string tableName, DependencyNotificationInfo info, DataTable changedItems, string additionalInfo)
        {
            GenericDependencyManager.Instance().ChangeOccured(tableName, info, changedItems, additionalInfo);
        }

        /// <summary>
        ///     Notifies Generic Dependency Manager that is awake
        /// </summary>
        /// <param name="callBack"></param>
        public static void Ping(IGenericDependencyCallBack callBack)
        {
            // This only raises IsAlive and changes no subscription state.
            if (IsAlive.Assigned())
            {
                IsAlive(callBack);
            }
        }

        /// <summary>
        ///     Calls external rest services using generic dependency internal restservice client
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="methodType"></param>
        /// <param name="stringContentJson"></param>
        /// <param name="headerParams"></param>
        /// <returns></returns>
        public static T CallRestService<T>(string url, HttpMethod methodType, string stringContentJson, Dictionary<string, List<string>> headerParams)
        {
            // Blocks until the response arrives. A failed call throws the error carried by the
            // response.
            return GenericDependencyManager.Instance().CallRestService<T>(url, methodType, stringContentJson, headerParams);
        }
    }
}
