/*
 * Describes one map data source, a layer or table within a workspace and map. It holds the service
 * and type codes, display and editing flags, schema column lists, styles keyed by ID, grouping
 * data and two bounding corner points. Dup builds a new source with the same IDs and calls Dup on
 * each keyed collection. Its scalar fields are copied, while the corner points are shared by
 * reference.
 */
using PointManVS.utils;

namespace PointManVS.model
{
	public class GeoSource
	{
		/// <summary>
		/// Type codes stored in m_nType.
		/// </summary>
		public const int TYPE_GME = 1;
		public const int TYPE_TABLE = 2;
		public const int TYPE_IMAGERY = 3;
		public const int TYPE_TABLE_IMAGERY = 4;
		public const int TYPE_PRE_DATA = 5;
		/// <summary>
		/// Storage codes for m_nDataStorageType; isDataStoreSource treats any value other than
		/// DATA_STORE_TYPE_NONE as a data store.
		/// </summary>
		public const int DATA_STORE_TYPE_NONE = 0;
		public const int DATA_STORE_TYPE_POINT = 1;
		public const int DATA_STORE_TYPE_LINE = 2;
		public const int DATA_STORE_TYPE_POLY = 3;
		/// <summary>
		/// Service codes stored in m_nService.
		/// </summary>
		public const int SERVICE_QUATATO_API = 1;
		public const int SERVICE_OPENMAPS_API = 2;
		/// <summary>
		/// Group codes stored in m_nGroupType.
		/// </summary>
		public const int GROUP_TYPE_NONE = 0;
		public const int GROUP_TYPE_FOLDER = 1;
		public const int GROUP_TYPE_FORMFOLDER = 2;
		/// <summary>
		/// Layer type and subtype codes stored in m_nLayerType and m_nLayerSubType.
		/// </summary>
		public const int LAYER_TYPE_NONE = 0;
		public const int LAYER_TYPE_PATROLS = 1;
		public const int LAYER_SUBTYPE_NONE = 0;
		public const int LAYER_SUBTYPE_PATROL_REGIONS = 1;
		public const int LAYER_SUBTYPE_PATROL_PATH = 2;
		public const int LAYER_SUBTYPE_PATROL_RESP_AREA = 3;
		public const int LAYER_SUBTYPE_PATROL_OBSERVATIONS = 4;
		public const int LAYER_SUBTYPE_PATROL_MP = 5;
		public const int LAYER_SUBTYPE_PATROL_KP = 6;
		public const int LAYER_SUBTYPE_PATROL_GAPS = 7;
		public bool m_bManageLayerDisplay = true;
		public int m_nType;
		public int m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
		public int m_nService;
		public int m_nLayerType;
		public int m_nLayerSubType;
		public const string OPENMAPS_ID = "open-street-maps";
		public const string DATAFORMS_ID = "data-forms-pre-data";
		public const string HELP_ID = "help";
		public string m_szWorkspaceID;
		public string m_szMapID;
		public string m_szLayerID;
		public string m_szTableID;
		public string m_szTitleCol = "";
		public string m_szTitlePrefix = "";

		public string m_szName;
		/// <summary>
		/// Styles keyed by style ID; getStyle looks up here, and both setStyles overloads fill it.
		/// </summary>
		public ListHash<GeoStyle> m_oStyles;
		/// <summary>
		/// Schema columns keyed in the normalised form produced by PlaceMarkData.ToFieldName, which
		/// hasSchemaColumn relies on.
		/// </summary>
		public ListHash<string> m_oSchema;
		public bool m_bDisplayLayer;
		public ListHash<string> m_oSchemaType;
		public uint m_nDefaultColor = 0xffffffff;
		public bool m_bOpenSchema;
		public bool m_bOpenSchemaData;
		public int m_nDataStorageType;
		/// <summary>
		/// Created by the field initializer, unlike the styles and schema lists that the
		/// constructor creates.
		/// </summary>
		public ListHash<string> m_oHiddenProps = new ListHash<string>();
		public bool m_bCanEdit;
		public bool m_bIsView;
		public bool m_bAutoDrop;
		public bool m_bDirectWrite;
		public bool m_bMove;
		public string m_szSearchReportKey = "FormDataID";
		public string m_szTileAuthToken = "";
		public string m_szUUID;
		public string m_szGroup;
		public string m_szGroupUUID;
		public int m_nGroupType;
		public string m_szStyles;
		public string m_szReferenceID;
		public GeoPointEx m_oBBox1;
		public GeoPointEx m_oBBox2;
		/// <summary>
		/// Creates empty styles, schema and schema type collections; every other field keeps its
		/// declared default until set.
		/// </summary>
		public GeoSource(int nService, int nType, string szWorkspaceID, string szMapID, string szLayerID, string szTableID, string szName, bool bDisplayLayer)
		{
			m_nService = nService;
			m_nType = nType;
			m_szWorkspaceID = szWorkspaceID;
			m_szMapID = szMapID;
			m_szLayerID = szLayerID;
			m_szTableID = szTableID;
			m_szName = szName;
			m_bDisplayLayer = bDisplayLayer;
			m_oStyles = new ListHash<GeoStyle>();
			m_oSchema = new ListHash<string>();
			m_oSchemaType = new ListHash<string>();
		}
		public override string ToString()
		{
			return "" + "name: " + m_szName + "\nlayer id: " + m_szLayerID + "\ntable id: " + m_szTableID + "\nworkspace: " + m_szWorkspaceID + "\nmap id: " + m_szMapID + "\ntype: " + m_nType.ToString() + "\nservice: " + m_nService.ToString() + "\ndisplay: " + m_bDisplayLayer.ToString() + "\nopen schema: " + m_bOpenSchema.ToString() + "\nstorage type: " + m_nDataStorageType.ToString() + "\ncan edit: " + m_bCanEdit.ToString() + "\nis view: " + m_bIsView.ToString() + "\nuse cache: " + m_nUseCache.ToString();
		}
		public GeoSource Dup()
		{
			return new GeoSource(m_nService, m_nType, m_szWorkspaceID, m_szMapID, m_szLayerID, m_szTableID, m_szName, m_bDisplayLayer)
			{
				m_oSchema = m_oSchema.Dup(),
				m_oSchemaType = m_oSchemaType.Dup(),
				m_oStyles = m_oStyles.Dup(),
				m_oHiddenProps = m_oHiddenProps.Dup(),
				m_bOpenSchema = m_bOpenSchema,
				m_bOpenSchemaData = m_bOpenSchemaData,
				m_nDataStorageType = m_nDataStorageType,
				m_bCanEdit = m_bCanEdit,
				m_bIsView = m_bIsView,
				m_bAutoDrop = m_bAutoDrop,
				m_bDirectWrite = m_bDirectWrite,
				m_bMove = m_bMove,
				m_szTileAuthToken = m_szTileAuthToken,
				m_oBBox1 = m_oBBox1,
				m_oBBox2 = m_oBBox2,
				m_nLayerType = m_nLayerType,
				m_nLayerSubType = m_nLayerSubType,
				m_nUseCache = m_nUseCache,
				m_szTitleCol = m_szTitleCol,
				m_szTitlePrefix = m_szTitlePrefix,
				m_nDefaultColor = m_nDefaultColor,
				m_szSearchReportKey = m_szSearchReportKey,
				m_szUUID = m_szUUID,
				m_szGroup = m_szGroup,
				m_szGroupUUID = m_szGroupUUID,
				m_nGroupType = m_nGroupType,
				m_szReferenceID = m_szReferenceID
			};
		}
		public bool isDataStoreSource()
		{
			return (m_nDataStorageType != DATA_STORE_TYPE_NONE);
		}
		public bool hasSchemaColumn(string szFieldName)
		{
			// The field name is normalised before lookup, so callers can pass either form.
			return m_oSchema.containsKey(PlaceMarkData.ToFieldName(szFieldName));
		}
		public GeoStyle getStyle(string szID)
		{
			// A null ID returns null without querying the style map.
			if (szID == null)
			{
				return null;
			}
			return m_oStyles.get(szID);
		}
		public void setStyles(ListHash<GeoStyle> oStyles)
		{
			// Stores the result of oStyles.Dup() rather than the caller's collection; a null
			// argument throws.
			m_oStyles = oStyles.Dup();
		}
		/// <summary>
		/// Adds each component's style from every group into the existing map under its own ID,
		/// without clearing styles already present; each component must have a non-null style.
		/// </summary>
		public void setStyles(System.Collections.Generic.List<PlaceMarkSystem> aGroups)
		{
			for (int i = 0; i < aGroups.Count; i++)
			{
				PlaceMarkSystem oGroup = aGroups[i];
				for (int j = 0; j < oGroup.m_aComponents.Count; j++)
				{
					PlaceMarkComponent oComponent = oGroup.m_aComponents[j];
					m_oStyles.put(oComponent.m_oStyle.m_szID, oComponent.m_oStyle);
				}
			}
		}
		public bool hasStyles()
		{
			return m_oStyles.size() > 0;
		}
	};
}
