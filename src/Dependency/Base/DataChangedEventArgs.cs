using System;
using System.Data;

namespace ZENMETRA.DAL.Dependency.Base
{
    /// <summary>
    /// Class to hold information about the changed data.
    /// </summary>
    public class DataChangedEventArgs
    {
        #region Property(ies)

        /// <summary>
        /// Gets or sets the row ids.
        /// </summary>
        /// <value>
        /// The row ids.
        /// </value>
        public object[] RowIds { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the table changed rows.
        /// </summary>
        /// <value>
        /// Table changed rows.
        /// </value>
        public DataTable ChangedRows { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the error occurred.
        /// </summary>
        /// <value>
        /// The error occurred.
        /// </value>
        public Exception Error { get; set; }

        #endregion Property(ies)

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="DataChangedEventArgs"/> class.
        /// </summary>
        public DataChangedEventArgs() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataChangedEventArgs"/> class.
        /// </summary>
        /// <param name="rowIds">The row ids.</param>
        public DataChangedEventArgs(object[] rowIds) { this.RowIds = rowIds; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataChangedEventArgs"/> class.
        /// </summary>
        /// <param name="changedRows">The changed rows.</param>
        public DataChangedEventArgs(DataTable changedRows) { this.ChangedRows = changedRows; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataChangedEventArgs"/> class.
        /// </summary>
        /// <param name="ex">The exception.</param>
        public DataChangedEventArgs(Exception ex) { this.Error = ex; }

        #endregion Constructor(s)
    }
}
