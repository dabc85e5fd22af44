/*
 * A GeoSource narrowed by a filter string, created only through fromGeoSource. That method copies
 * the source's settings and keeps the source layer ID in m_szFilterLayerID. It appends a hash
 * suffix of the filter to the layer and table IDs, so different filters on one layer get different
 * IDs.
 */
namespace PointManVS.model
{
	public class GeoSourceFilter : GeoSource
	{
		private GeoSourceFilter(int nService, int nType, string szWorkspaceID, string szMapID, string szLayerID, string szTableID, string szName, bool bDisplayLayer) : base(nService, nType, szWorkspaceID, szMapID, szLayerID, szTableID, szName, bDisplayLayer)
		{
		}
		public string m_szFilterLayerID = "";
		public string m_szFilter = "";
		public static GeoSourceFilter fromGeoSource(GeoSource o, string szFilter)
		{
			GeoSourceFilter oFilter = new GeoSourceFilter(o.m_nService, o.m_nType, o.m_szWorkspaceID, o.m_szMapID, o.m_szLayerID, o.m_szTableID, o.m_szName, o.m_bDisplayLayer)
			{
				m_oSchema = o.m_oSchema.Dup(),
				m_oStyles = o.m_oStyles.Dup(),
				m_bOpenSchema = o.m_bOpenSchema,
				m_bOpenSchemaData = o.m_bOpenSchemaData,
				m_nDataStorageType = o.m_nDataStorageType,
				m_bCanEdit = o.m_bCanEdit,
				m_bIsView = o.m_bIsView,
				m_bAutoDrop = o.m_bAutoDrop,
				m_bDirectWrite = o.m_bDirectWrite,
				m_szTileAuthToken = o.m_szTileAuthToken,
				m_oBBox1 = o.m_oBBox1,
				m_oBBox2 = o.m_oBBox2,
				m_nLayerType = o.m_nLayerType,
				m_nLayerSubType = o.m_nLayerSubType,
				m_nUseCache = o.m_nUseCache,
				m_szTitleCol = o.m_szTitleCol,
				m_szTitlePrefix = o.m_szTitlePrefix,
				m_nDefaultColor = o.m_nDefaultColor,
				m_szUUID = o.m_szUUID,
				m_szGroup = o.m_szGroup,
				m_szGroupUUID = o.m_szGroupUUID,
				m_nGroupType = o.m_nGroupType,
				m_szReferenceID = o.m_szReferenceID,
				m_szFilter = szFilter,
				m_szFilterLayerID = o.m_szLayerID
			};
			// The suffix is the filter's hash code in hex, e.g. a hash of 6699 becomes "_1A2B" and
			// -1 becomes "_FFFFFFFF". String hash codes aren't guaranteed to match across
			// processes, so the suffix is only known to be consistent within one run. A null
			// filter throws here.
			string szHash = "_" + szFilter.GetHashCode().ToString("X");
			oFilter.m_szLayerID += szHash;
			oFilter.m_szTableID += szHash;
			return oFilter;
		}
	};
}
