/*
 * Plain holder for one field's ID, type, subtype and value, all stored as strings.
 */
namespace PointManVS.ui {
    public class JSBridgeField {
        public string m_szID;
        public string m_szType;
        public string m_szSubType;
        public string m_szValue;
    }
}
