/*
 * Extends ProjectData with a project date string, which starts empty, and a shared date format
 * pattern read through a static getter.
 */
namespace PointManVS.model
{
    public class ProjectDataLocal : ProjectData
    {
        public string m_szProjectDate;

        public ProjectDataLocal()
        {
            m_szProjectDate         = "";
        }

        protected static string g_szDateFormat = "MM/dd/yyyy hh:mm aa";

        public static string getTimeStampFormat()
        {
            return g_szDateFormat;
        }
    }
}
