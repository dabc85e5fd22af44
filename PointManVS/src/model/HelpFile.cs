/*
 * Holds one help document's IDs, name, URL and a TYPE code; m_nFileType starts at TYPE_UNKNOWN
 * (0).
 */
using PointManVS.utils;

namespace PointManVS.model
{
	public class HelpFile
	{
		public const int TYPE_UNKNOWN = 0;
		public const int TYPE_PDF = 1;
		public const int TYPE_HTMLZIP = 2;
		public const int TYPE_HTML = 3;
		public int m_nFileType;
		public string m_szHelpFileID = "";
		public string m_szName = "";
		public string m_szFileID = "";
		public string m_szFileUrl = "";
		public HelpFile()
		{
		}
	};
}
