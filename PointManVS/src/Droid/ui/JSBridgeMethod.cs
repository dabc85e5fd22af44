/*
 * Plain holder for an ID, an incoming URL string and a data string.
 */
namespace PointManVS.Droid.ui
{
    public class JSBridgeMethod
    {
        public int m_nID;
        public string m_szInUrl;
        public string m_szData;

        public JSBridgeMethod()
        {
            
        }
    }
}
