using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Essentials;
using HtmlAgilityPack;

using PointManVS.model;
using PointManVS.ui;
using PointManVS.json;

namespace PointManVS
{
    /// <summary>
    /// Arguments for the image and form page; the defaults mark an empty, read-only view with no
    /// file chosen.
    /// </summary>
    public class ImagePageArgs
    {
        // defaults
        public ProjectData m_oProject;
        public PlaceMarkData m_oData;

        public string m_szTitle = "";
        public string m_szFileName = "";
        public bool m_bIsDoc = false;
        public bool m_bIsForm = false;
        /// <summary>
        /// -1 means no file index has been chosen.
        /// </summary>
        public int m_nFileIndex = -1;
        public string m_szHtmlFile = "";
        public string m_szDataFile = "";
        public bool m_bEditMode = false;
        public string m_szCompass = "";

        // used to call form editing for the first time
        // if true, don't reset the file when we restart form editing
        public bool m_bImageIsNewAlwaysSave = false;
        public bool m_bWasSaved = false; // was actually saved at any point

        public string m_szFormPreData = "";
        public string m_szCallback = "";
    }

    // make visible to other classes
    public class ImagePageResult : BasePageResult
    {
        // additional result object 
        public ImagePageArgs Data { get; set; }
        public ImagePageResult(ImagePageArgs oData, PageResult oResult) : base(oResult)
        {
            Data = oData;
        }
    }
}
