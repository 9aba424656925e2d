/*
 * Checks that a row item filled from a data reader gives null for database nulls on nullable and
 * reference types, and the type's default for a column it never read. It also checks that the item
 * keeps its values through a DataContractSerializer round trip. Each test reads a one-row
 * in-memory table with an int id and a string name.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using ZENMETRA.DAL.Dependency.DTO;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    /// <summary>
    /// The row holder that the engine fills from each row it reads.
    /// </summary>
    public class CacheItemTests
    {
        private static NDefaultDepCacheItem Read(object id, object name)
        {
            var table = new DataTable();
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("name", typeof(string));
            table.Rows.Add(id, name);

            var item = new NDefaultDepCacheItem();
            using (var reader = table.CreateDataReader())
            {
                // The reader starts before the first row, so Read must move onto it before
                // SetValues takes its values.
                reader.Read();
                item.SetValues(reader);
            }
            return item;
        }

        [Fact]
        public void TypedReadsOfNullOrMissingColumnsGiveTheDefault()
        {
            var item = Read(DBNull.Value, DBNull.Value);

            Assert.Null(item.GetColumnValue<int?>("id"));
            Assert.Null(item.GetColumnValue<string>("name"));
            // Asking for a column the row never had, typed as int, is expected to give 0, the
            // default of int.
            Assert.Equal(0, item.GetColumnValue<int>("missing"));
        }

        [Fact]
        public void ValuesSurviveTheDataContract()
        {
            var serializer = new DataContractSerializer(typeof(NDefaultDepCacheItem));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, Read(DBNull.Value, "seven"));
                stream.Position = 0;
                var copy = (NDefaultDepCacheItem)serializer.ReadObject(stream);

                Assert.Null(copy.GetColumnValue<int?>("id"));
                Assert.Equal("seven", copy.GetColumnValue<string>("name"));
            }
        }
    }
}
