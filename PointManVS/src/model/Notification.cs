/*
 * A plain data holder for one notification: its strings start empty, m_bRead starts false, and it
 * has no behaviour of its own.
 */
namespace PointManVS.model
{
	public class Notification
	{
		public bool m_bRead;
		public string m_szID = "";
		public string m_szFeatureID = "";
		public string m_szSubject = ""; //html text
		public string m_szMessage = ""; //html text
		public string m_szAdditionalData = "";
		public string m_szAdditionalData2 = "";
		public string m_szCreateDate = "";
		public string m_szModifyDate = ""; //iso

		public string m_szType = "";
		
		public Notification ()
		{
		}
	}
}
