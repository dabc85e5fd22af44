/*
 * Plain data holders filled by JdfHtmlForm: a form field with its page, display flag, read-only
 * flag and rectangle, a decoded image file, a parsed style rule, and an input or textarea tag.
 */
using System;
using PointManVS.utils;

namespace PointManVS.db
{
    public class JdfHtmlFormField
    {
        public int m_nPage;
        public int m_nDisplay;
        public Boolean m_bReadOnly;
        public RectF m_oRect;

        /// <summary>
        /// Divides each coordinate by 0.75 and flips the vertical axis against nPageHeight, so the
        /// field's Bottom becomes the new top edge. Example: Left 75, Top 150, Right 150 and Bottom
        /// 225 with height 1000 give (100, 700, 200, 800).
        /// </summary>
        public RectF getHtmlPageRect(float nPageHeight)
        {
            return new RectF(
                m_oRect.Left / 0.75f,
                nPageHeight - m_oRect.Bottom / 0.75f,
                m_oRect.Right / 0.75f,
                nPageHeight - m_oRect.Top / 0.75f);
        }

        public String m_szID = "";
        public String m_szType = "";
        public String m_szValue = "";
        public String m_szStyle = "";

        public JdfHtmlFormField()
        {
        }
    }

    public class JdfHtmlImgFile
    {
        public String m_szID = "";
        public String m_szFile = "";

        public JdfHtmlImgFile()
        {
        }
    }

    public class JdfHtmlStyle
    {
        public ListHash<string> m_oBody = new ListHash<string>();
        public RectF m_oRect;
        public Byte[] m_aBackground;

        public JdfHtmlStyle()
        {
        }
    }

    public class JdfHtmlTag
    {
        public String m_szTag = "";
        public String m_szID = "";
        public String m_szClass = "";
        public String m_szType = "";
        public String m_szValue = "";


        public JdfHtmlTag()
        {
        }
    }
}
