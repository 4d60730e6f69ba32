// Stand-in for the point cloud engine (not available here): queries on a container, written from their callers.
using System;
using LeicaGeosystems.ApiFramework.Core;

namespace LeicaGeosystems.ApiFramework.Properties.Queries
{
    public interface IRQuery : IDisposable
    {
        /// <summary>Runs the query; the result's iterator gives the records with the requested fields.</summary>
        QueryResult Execute();
    }

    /// <summary>A query that brings its records into the container's cache, where cache-limited queries find them.</summary>
    public interface IRCacheLoadingQuery : IRQuery
    {
        IVProgressMonitor ExecuteSilently();
    }

    public class QueryResult
    {
        public QueryResult(IVUniformIterator<NVPrimitiveNamedValuesEx> iterator) { Iterator = iterator; }
        public IVUniformIterator<NVPrimitiveNamedValuesEx> Iterator { get; private set; }
    }
}
