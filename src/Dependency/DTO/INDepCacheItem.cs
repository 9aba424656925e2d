/*
 * Contract for cache items that load their own values from an IDataReader.
 */
using System.Data;

namespace ZENMETRA.DAL.Dependency.DTO
{
    public interface INDepCacheItem
    {
        void SetValues(IDataReader dr);
    }
}
