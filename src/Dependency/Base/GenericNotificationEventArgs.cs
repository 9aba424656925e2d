using System;
using System.Data;

using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Base
{
    /// <summary>
    /// Generic notification event argument class which provides change information.
    /// </summary>
    public class GenericNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Additional information about the change.
        /// </summary>
        public string AdditionalInformation { get; set; }
        /// <summary>
        /// Type of change occured
        /// </summary>
        public DependencyNotificationInfo Info { get; set; }
        /// <summary>
        /// Datatable containing row keys or full rows if dependency setup is request for full rows.
        /// </summary>
        public DataTable ChangedItems { get; set; }
        /// <summary>
        /// Exception if error occurs
        /// </summary>
        public Exception Error { get; set; }
    }
}
