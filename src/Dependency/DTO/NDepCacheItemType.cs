using System.Runtime.Serialization;

namespace ZENMETRA.DAL.Dependency.DTO
{
    /// <summary>
    /// managed code dependency egitim set'ini cache'leyen DTO
    /// </summary>
    [DataContract(Name = "NDepCacheItemType", Namespace = "http://www.vendor.example/ZENMETRA/")]
    public class NDepCacheItemType
    {
        /// <summary>
        /// izlencek db'in tablespace'i
        /// </summary>
        [DataMember]
        public string TableSpace { get; set; }

        /// <summary>
        /// izlencek db'in tablosu
        /// </summary>
        [DataMember]
        public string TableName { get; set; }

        ///<summary>
        /// izlenecek db kolonlarin pk'lari
        ///</summary>
        [DataMember]
        public string[] KeyColumnNames { get; set; }

        /// <summary>
        /// izlenecek db'lerdeki kolon listesi
        /// </summary>
        [DataMember]
        public string[] Columns { get; set; }

        /// <summary>
        /// izlenecek db kolonlarin versiyon kolonu
        /// </summary>
        [DataMember]
        public string RowVersionColumnName { get; set; }

        /// <summary>
        /// izlenecek db kolonlarin satir id'lerini tutan kolonu
        /// </summary>
        [DataMember]
        public string RowIdColumnName { get; set; }

        /// <summary>
        /// Baslangicta max row versionu cekip dependencyCache'e MaxVersion set etmesini saglar
        /// default true
        /// </summary>
        [DataMember]
        public bool MaxRowVersionExecute { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        public NDepCacheItemType() : this(string.Empty) { }

        /// <summary>
        /// constructor of instance with database table name
        /// </summary>
        /// <param name="tableName">database table name</param>
        public NDepCacheItemType(string tableName) : this(tableName, string.Empty, null)
        {
            // The chained call picks the single-key overload, which stores a one-element key
            // array. Resetting it to null lets SetColumns find the primary key instead.
            this.KeyColumnNames = null;
        }

        /// <summary>
        /// constructor of instance with database reaquired values
        /// </summary>
        /// <param name="tableName">database table name</param>
        /// <param name="keyColumnName">database table's primary key column name</param>
        /// <param name="columns">database table column namesa</param>
        public NDepCacheItemType(string tableName, string[] keyColumnNames, params string[] columns)
        {
            this.TableName = tableName;
            // Null or empty key and column arrays are filled later by SetColumns.
            this.KeyColumnNames = keyColumnNames;
            this.Columns = columns;
            // DataContractSerializer skips constructors, so a deserialized instance takes this
            // flag from the data or gets false.
            this.MaxRowVersionExecute = true;
        }

        /// <summary>
        /// constructor of instance with database reaquired values
        /// </summary>
        /// <param name="tableName">database table name</param>
        /// <param name="keyColumnName">database table's primary key column name</param>
        /// <param name="columns">database table column namesa</param>
        public NDepCacheItemType(string tableName, string keyColumnName, params string[] columns)
        {
            // The default and table-name constructors end up here and then reset the key array to
            // null. A null columns argument arrives as a null array, not an empty one.
            this.TableName = tableName;
            this.KeyColumnNames = new string[] { keyColumnName };
            this.Columns = columns;
            this.MaxRowVersionExecute = true;
        }
    }
}
