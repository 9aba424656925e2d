using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Text;
using System.Threading.Tasks;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.Platform.Services.Client.Rest;
using ZENMETRA.Platform.Services.Client.Rest.Request;
using ZENMETRA.Platform.Services.Client.Rest.Response;

namespace ZENMETRA.DAL.Dependency.Helper
{
    /// <summary>
    ///     Generic Dependency manager. Manages subscription/unsubscription and notification
    /// </summary>
    internal class GenericDependencyManager : NSingleton<GenericDependencyManager>
    {
        #region Private Members

        /// <summary>
        ///     Cache for subscriptions
        /// </summary>
        private MemoryCache _dependencies;

        /// <summary>
        ///     Generic rest service client, to call and receive rest service definitions/calls of other dependency subscribers
        /// </summary>
        private RestServiceClient _restClient;

        #endregion

        #region Constructors

        public GenericDependencyManager()
        {
            // Subscriptions are keyed by the subscriber id string. They are added with a default
            // CacheItemPolicy, so they have no expiration time.
            _dependencies = new MemoryCache("GenericDependencies");
            _restClient = new RestServiceClient();
        }

        #endregion


        #region Internal Methods

        /// <summary>
        ///     Subscribes to database's table changes
        /// </summary>
        /// <param name="callBack"></param>
        internal bool Internal_Subscribe(IGenericDependencyCallBack callBack)
        {
            var dependencyKey = callBack.SubscriberId.ToString();
            var cacheItem = new CacheItem(dependencyKey, callBack);
            // For a new key AddOrGetExisting returns a CacheItem whose Value is null, so a duplicate
            // id leaves the first callback in place and yields false.
            return _dependencies.AddOrGetExisting(cacheItem, new CacheItemPolicy()).Value == null;
        }

        /// <summary>
        ///     Unsubscribes from database's table changes
        /// </summary>
        /// <param name="callBack"></param>
        internal bool Internal_Unsubscribe(IGenericDependencyCallBack callBack)
        {
            var dependencyKey = callBack.SubscriberId.ToString();
            // Remove returns the removed value or null, so false means no subscription had this
            // id.
            return _dependencies.Remove(dependencyKey).Assigned();
        }

        /// <summary>
        ///     Unsubscribes from all routers
        /// </summary>
        internal void Internal_UnsubscribeAll()
        {
            // ToList takes a snapshot first, so the cache is not modified while it is being
            // enumerated.
            _dependencies.ToList().ForEach(d => _dependencies.Remove(d.Key));
        }

        /// <summary>
        ///     Called when a change occured on an item
        /// </summary>
        /// <param name="subscriberId"></param>
        /// <param name="info"></param>
        /// <param name="changedItems"></param>
        /// <param name="additionalInfo"></param>
        internal async void ChangeOccured(Guid subscriberId, DependencyNotificationInfo info, DataTable changedItems, string additionalInfo)
        {
            var cacheItem = _dependencies.GetCacheItem(subscriberId.ToString());
            if (cacheItem.NotAssigned())
            {
                return;
            }

            var callBack = (IGenericDependencyCallBack)cacheItem.Value;
            ChangeOccured(callBack.EntityName, info, changedItems, additionalInfo);
        }

        /// <summary>
        ///     Called when a change occured on a database
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="info"></param>
        /// <param name="changedItems"></param>
        /// <param name="additionalInfo"></param>
        internal async void ChangeOccured(string tableName, DependencyNotificationInfo info, DataTable changedItems, string additionalInfo)
        {
            if (tableName.NotAssigned())
            {
                return;
            }
            // Entity names must match exactly, and the match is case-sensitive. The matches are
            // copied into a list, so subscriptions added or removed during delivery do not affect
            // this pass.
            var callBacks =
                _dependencies.Where(d => ((IGenericDependencyCallBack)d.Value).EntityName == tableName)
                    .Select(d => (IGenericDependencyCallBack)d.Value)
                    .ToList();
            // Subscribers are handled one after another: each OnChange must finish before the next
            // subscriber's rows are filtered.
            foreach (var callBack in callBacks)
            {
                // Each subscriber gets its own args. Without criteria, it receives the whole
                // changedItems table, which is shared with the other subscribers.
                var eventArgs = new GenericNotificationEventArgs
                {
                    Info = info,
                    AdditionalInformation = additionalInfo,
                    ChangedItems = changedItems,
                };
                try
                {
                    // Criteria is a DataTable filter expression. Only the matching rows are copied
                    // into a new table, and no match gives an empty table with no columns. A null
                    // changedItems also throws here and is reported as a criteria error.
                    if (callBack.Criteria.Assigned())
                    {
                        //If criteria defined changed items will be sliced
                        var filteredChanges = changedItems.Select(callBack.Criteria);

                        if (filteredChanges.Assigned()
                            && filteredChanges.Count() > 0)
                        {
                            //if succesfully changes will be copied to eventArgs
                            eventArgs.ChangedItems = filteredChanges.CopyToDataTable();
                        }
                        else
                        {
                            //Otherwise empty datatable will be added
                            eventArgs.ChangedItems = new DataTable();
                        }
                    }
                }
                catch (Exception ex)
                {
                    //If an error occured while trying to slice the changes.
                    //criteria can be set wrong
                    eventArgs.Error = ex;
                    // Any exception during filtering becomes CriteriaError with an empty table. A
                    // CriteriaError is delivered even without rows; every other notification with
                    // no rows is skipped.
                    eventArgs.Info = DependencyNotificationInfo.CriteriaError;
                    eventArgs.ChangedItems = new DataTable();
                }

                //Without a criteria error, the event won't be raised when there are no changes
                if (eventArgs.Info != DependencyNotificationInfo.CriteriaError
                    && (eventArgs.ChangedItems.NotAssigned()
                        || eventArgs.ChangedItems.Rows.NotAssigned()
                        || eventArgs.ChangedItems.Rows.Count <= 0)) continue;

                //Otherwise event raised asynchronously. A failing subscriber is logged, and the
                //others are still notified.
                try
                {
                    await CallOnChangeAsync(callBack, eventArgs);
                }
                catch (Exception ex)
                {
                    NTrace.Instance().Error(ex);
                }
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
        internal T CallRestService<T>(string url, HttpMethod methodType, string stringContentJson, Dictionary<string, List<string>> headerParams)
        {
            // A body is sent as UTF-8 JSON only when the string is given; otherwise the request
            // has no content.
            StringContent content = null;
            if (stringContentJson.Assigned())
            {
                content = new StringContent(stringContentJson, Encoding.UTF8, "application/json");
            }
            // Null header parameters are replaced by an empty dictionary.
            var headers = headerParams.Assigned() ? headerParams : new Dictionary<string, List<string>>();
            var restServiceParameter = new RestRequestParameter(
                                           url,
                                           methodType,
                                           null,
                                           content,
                                           "message",
                                           headers,
                                           false,
                                           null);
            RestServiceCallResponse serviceResponse = null;
            // The request runs on a thread-pool thread and the caller blocks until it completes.
            // The response is read as a string and deserialized into T.
            Task.Run(() =>
            {
                var responseTask = _restClient.CallRestServiceAsync<string>(restServiceParameter);
                responseTask.Wait();
                serviceResponse = responseTask.Result;
            }).Wait();
            // On failure, the error object from the response is rethrown.
            if (!serviceResponse.HasSucceeded)
            {
                throw serviceResponse.Error;
            }
            return NSerializer.JSONSimple.Deserialize<T>(serviceResponse.ResultObject.ToString());
        }


        /// <summary>
        ///     Asynchronously raises OnChange Event
        /// </summary>
        /// <param name="callBack"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private async Task CallOnChangeAsync(IGenericDependencyCallBack callBack, GenericNotificationEventArgs args)
        {
            // OnChange runs on a thread-pool thread, and the returned task completes when the
            // callback returns.
            await Task.Run(() => { callBack.OnChange(args); });
        }

        #endregion
    }
}
