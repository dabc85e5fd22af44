/*
 * Holds the state of one layer import in progress: its step, source file and type, feature type
 * and label, projection file and spatial reference, publish flags and the target UserLayer.
 */
namespace PointManVS.model
{
    public class ImportLayer
    {
        public int    m_nImportStep;

        public string m_szFile        = "";
        public string m_szFileType    = "";
        public string m_szFeatureType = "";
        public string m_szFeatureLabel= "";
        public string m_szProjFile    = "";
        public string m_szFileSrs     = "";

        public bool   m_bPublishTE    = false;
        public bool   m_bPublishPM    = false;

        public UserLayer m_oLayer;
    }
}
