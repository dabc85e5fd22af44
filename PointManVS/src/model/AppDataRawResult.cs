/*
 * Holds one raw result: a file reference, a data string, an ID and a status code.
 */
namespace PointManVS.model
{
	public class AppDataRawResult
	{
		public string m_szFile = "";
		public string m_szData = "";
		public int m_nID;
		public int m_nStatus;
		public void setData(string sz)
		{
			m_szData = sz;
		}
		public void setFileData(string szFile)
		{
			m_szFile = szFile;
		}
	};
}
