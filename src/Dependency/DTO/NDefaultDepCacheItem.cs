using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

namespace ZENMETRA.DAL.Dependency.DTO
{
    /// <summary>
    /// Row holder keyed by the column names the reader returns.
    /// </summary>
    [DataContract(Name = "NDefaultDepCacheItem", Namespace = "http://www.vendor.example/ZENMETRA/")]
    [KnownType(typeof(DBNull))]
    public class NDefaultDepCacheItem : INDepCacheItem
    {
        #region Declerations
        /// <summary>
        /// deger tutan nesne
        /// </summary>
        [DataMember]
        private Dictionary<string, object> _columnValuePair = new Dictionary<string, object>();
        #endregion

        /// <summary>
        /// ilgili kolon'a ait degeri doner
        /// </summary>
        /// <param name="columnName">kolon adi</param>
        /// <returns>ilgili kolonun degeri</returns>
        public object GetColumnValue(string columnName)
        {
            // DataContractSerializer does not run field initializers, so the dictionary is null
            // after deserializing an item that had none. An unknown column also returns null.
            if (_columnValuePair != null && _columnValuePair.ContainsKey(columnName))
            {
                return _columnValuePair[columnName];
            }
            return null;
        }


        /// <summary>
        ///  ilgili kolon'a ait degeri istenen tipte doner
        /// </summary>
        /// <typeparam name="T">Deger Tipi</typeparam>
        /// <returns>ilgili kolonun degeri</returns>
        public T GetColumnValue<T>(string columnName)
        {
            // This is an unboxing cast, so T must be exactly the stored type. A database NULL,
            // stored as DBNull, and an unknown column give the default of T.
            var value = this.GetColumnValue(columnName);
            return value == null || value == DBNull.Value ? default(T) : (T)value;
        }

        /// <summary>
        /// nesne'yi deger ile doldurur.
        /// </summary>
        /// <param name="dr">deger bulunan nesne</param>
        public void SetValues(IDataReader dr)
        {
            string columnName = null;
            object columnValue = null;

            for (int i = 0; i < dr.FieldCount; i++)
            {
                columnName = dr.GetName(i);
                columnValue = dr[i];
                // Add throws on a repeated column name, and so does a second SetValues call on the
                // same item.
                _columnValuePair.Add(columnName, columnValue);
            }
        }
    }
}
