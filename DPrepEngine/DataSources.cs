// Engine library, written for Back end from what the converters call: where a dataflow's files
// come from.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine
{
    /// <summary>
    /// AzureDataLakeGen1 and AzureDataLakeGen2 are aliases of AzureDataLake and ADLSGen2, so e.g. a
    /// target of ADLSGen2 equals AzureDataLakeGen2 in the tests' Assert.Equal.
    /// </summary>
    public enum DataSourceTarget
    {
        Local,
        AzureBlob,
        AzureDataLake,
        AzureDataLakeGen1 = AzureDataLake,
        ADLSGen2,
        AzureDataLakeGen2 = ADLSGen2,
        Http,
    }

    public class DataSourcePropertyValue
    {
        public DataSourcePropertyValue(DataSourceTarget target, IEnumerable<ResourceDetails> resourceDetails)
        {
            Target = target;
            // ToList copies the details, and a null sequence throws; nothing here checks that each
            // detail's subclass matches Target.
            ResourceDetails = resourceDetails.ToList();
        }

        public DataSourceTarget Target { get; }

        /// <summary>
        /// Exposed as the List made in the constructor, so a caller can still add or remove details
        /// after construction.
        /// </summary>
        public List<ResourceDetails> ResourceDetails { get; }
    }

    /// <summary>
    /// One path of a data source; the subclass names its kind.
    /// </summary>
    public abstract class ResourceDetails
    {
        /// <summary>
        /// Protected: a path is only made through one of the subclasses below, and it is stored as
        /// given.
        /// </summary>
        protected ResourceDetails(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class LocalResourceDetails : ResourceDetails
    {
        public LocalResourceDetails(string path) : base(path) { }
    }

    public class AzureBlobResourceDetails : ResourceDetails
    {
        public AzureBlobResourceDetails(string path) : base(path) { }
    }

    public class AzureDataLakeResourceDetails : ResourceDetails
    {
        public AzureDataLakeResourceDetails(string path) : base(path) { }
    }

    public class ADLSGen2ResourceDetails : ResourceDetails
    {
        public ADLSGen2ResourceDetails(string path) : base(path) { }
    }

    public class HttpResourceDetails : ResourceDetails
    {
        public HttpResourceDetails(string path) : base(path) { }
    }
}
