/*
 * Data holders for JdfForm: a field's ID, type and value, and a stamp's ID, bare file name and
 * full path.
 */
namespace PointManVS.db
{
    public class JdfFormField
    {
        public string m_szID = "";
        public string m_szType = "";
        public string m_szValue = "";

        public JdfFormField()
        {
        }
    }
    public class JdfFormImgStamp
    {
        public string m_szFileName = null;
        public string m_szID = "";
        public string m_oFile = null;

        public JdfFormImgStamp()
        {
        }
    }
}
