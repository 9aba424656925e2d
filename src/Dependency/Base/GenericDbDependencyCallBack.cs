using System;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.DTO;

using Newtonsoft.Json;

namespace ZENMETRA.DAL.Dependency.Base
{
    /// <summary>
    /// Only EntityName and ReturnFullRow go into JSON, as entityName and returnFullRow; id,
    /// criteria and settings are ignored.
    /// </summary>
    public class GenericDbDependencyCallBack : IGenericDependencyCallBack
    {
        /// <summary>
        /// The initial Guid.Empty is always replaced by the constructor argument.
        /// </summary>
        Guid _subscriberId = Guid.Empty;
        string _entityName, _criteria;
        NDbDependencySettings _settings;

        public GenericDbDependencyCallBack(Guid subscriberId, string tableName, string criteria, NDbDependencySettings settings)
        {
            _subscriberId = subscriberId;
            _entityName = tableName;
            _criteria = criteria;
            _settings = settings;
        }

        /// <summary>
        /// Subscriber Id of the dependency
        /// </summary>
        [JsonIgnore]
        public Guid SubscriberId
        {
            get { return _subscriberId; }
        }
        /// <summary>
        /// Entity name which is used in change information
        /// </summary>
        [JsonProperty(PropertyName = "entityName")]
        public string EntityName
        {
            get { return _entityName; }
        }
        /// <summary>
        /// Criterias to filter data change occurences.
        /// </summary>
        [JsonIgnore]
        public string Criteria
        {
            get { return _criteria; }
        }
        /// <summary>
        /// Return full rows of data instead of returning only row keys
        /// </summary>
        [JsonProperty(PropertyName = "returnFullRow")]
        public bool ReturnFullRow 
        { 
            // Derived from the criteria rather than stored, so it cannot disagree with Criteria.
            get 
            {
                return _criteria.Assigned();
            } 
        }
        /// <summary>
        /// Dependency settings.
        /// </summary>
        [JsonIgnore]
        public NDbDependencySettings Settings 
        {
            get { return _settings; }
        }
        /// <summary>
        /// Change data event
        /// </summary>
        public event ChangeDataEvent OnChangeData;

        /// <summary>
        /// Fire change data event
        /// </summary>
        /// <param name="e"></param>
        public void OnChange(GenericNotificationEventArgs e)
        {
            // With no handler attached, the notification is dropped silently.
            if (OnChangeData.Assigned())
            {
                OnChangeData(this, e);
            }
        }
    }
}
