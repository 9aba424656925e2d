using System;
using System.Collections.Generic;

namespace ZENMETRA.DAL.Dependency.DTO
{
    /// <summary>
    /// Result of one change read: the keys of the changed rows and the highest row version read.
    /// </summary>
    public class NDepChangeItemPkList
    {
        /// <summary>
        /// en son cekilen version
        /// </summary>
        public object MaxRowVersion { get; set; }

        /// <summary>
        /// degisiklikler
        /// </summary>
        public List<NDepChangeItemPk> Items { get; set; }

        /// <summary>
        /// olasi hata
        /// </summary>
        public Exception Error { get; internal set; }

        /// <summary>
        /// yapici
        /// </summary>
        public NDepChangeItemPkList()
        {
            // Items starts empty and is never null after construction.
            this.Items = new List<NDepChangeItemPk>();
        }
    }

    /// <summary>
    /// degisikligin pk listesi
    /// </summary>
    public class NDepChangeItemPk
    {
        public Dictionary<string, object> PkColumns { get; set; }

        public NDepChangeItemPk()
        {
            // Keys are case-insensitive, so "ID" and "id" reach the same value whatever case the
            // database returns.
            this.PkColumns = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
