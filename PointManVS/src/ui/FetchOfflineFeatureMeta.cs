using System.Runtime.CompilerServices;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.ui
{
    /// <summary>
    /// Fetch the FeatureMeta Data name
    /// </summary>
    public class FetchOfflineFeatureMeta
    {
        /// <summary>
        /// The go-offline request that supplies the feature metadata to fetch.
        /// </summary>
        public GoOfflineRequest m_oRequest;

        /// <summary>
        /// report ID hash
        /// </summary>
        public ListHash<string> m_oReportIDHash;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="oRequest">initalizer</param>
        public FetchOfflineFeatureMeta(GoOfflineRequest oRequest)
        {
            m_oRequest = oRequest;
            // Starts empty; report IDs are added while the metadata is fetched.
            m_oReportIDHash = new ListHash<string>();
        }
    }
}
