using System.Collections.Generic;
using PointManVS.model;

namespace PointManVS.ui
{
    /// <summary>
    /// Fetch offline file list
    /// </summary>
    public class FetchOfflineFiles
    {
        /// <summary>
        /// File list
        /// </summary>
        public List<string> m_aFileUrls;
        /// <summary>
        /// GeoSource source
        /// </summary>
        public GeoSource m_oSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="FetchOfflineFiles"/> class.
        /// </summary>
        /// <param name="oSource">O source.</param>
        public FetchOfflineFiles(GeoSource oSource)
        {
            // The file list starts empty so callers can add URLs without a null check. It is
            // filled for this source.
            m_oSource = oSource;
            m_aFileUrls = new List<string>();
        }
    }
}
