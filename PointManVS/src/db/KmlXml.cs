/*
 * Provides XML lookup helpers and two colour-string conversions for Kml data. GetChild checks only
 * the direct children of a node, and GetChildValue builds on it. GetChildValue and GetAttrib
 * return an empty string rather than null when the node, name or match is missing. The two
 * KmlColor overloads only reorder two-digit hex pairs. One builds a Kml AABBGGRR string from an
 * RGB colour and an alpha value, and the other turns AABBGGRR into AARRGGBB.
 */
using System;
using System.Xml;
using System.IO.Compression;

using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    /// <summary>
    /// Keeps no state, so derived classes can call the protected helpers in any order.
    /// </summary>
    public class KmlXml
    {
        public KmlXml() { }

        // Convenience function to get the value of a child node
        //
        protected string GetChildValue(XmlNode oNode, string szName)
        {
            string szValue = "";
            if(oNode == null || szName == null) return szValue;

            XmlNode oChild = GetChild(oNode, szName);
            // InnerText joins the text of every descendant, so a child that holds nested elements
            // returns all their text as one string.
            if (oChild != null) szValue = oChild.InnerText;
            
            return szValue;
        }

        // Convenience function to get a child node
        //
        protected XmlNode GetChild(XmlNode oNode, string szName)
        {
            XmlNode oChild = null;
            if (oNode == null || szName == null) return oChild;

            XmlNodeList oChildren = oNode.ChildNodes;
            // Only direct children are scanned, and the first one whose name matches is returned,
            // so a repeated element yields its first occurrence.
            for(int i=0; i<oChildren.Count; i++)
            {
                string szLocal = oChildren[i].LocalName;
                // LocalName leaves out any namespace prefix, so "name" matches both <name> and
                // <kml:name>; the comparison is case-sensitive.
                if (szName.Equals(szLocal))
                {
                    oChild = oChildren[i];
                    break;
                }
            }

            return oChild;
        }

        // Convenience function to get the value of an attribute
        //
        protected string GetAttrib(XmlNode oNode, string szName)
        {
            string szValue = "";
            if (oNode == null || szName == null) return szValue;

            XmlAttributeCollection oAttribs = oNode.Attributes;
            if (oAttribs != null)
            {
                XmlNode oItem = oAttribs.GetNamedItem(szName);
                if(oItem != null) szValue = oItem.Value;
            }

            return szValue;
        }

        // Convert Android color to Kml (AABBGGRR)
        //
        public string KmlColor(uint nColor, uint nAlpha)
        {
            string szColor = "";
            try
            {
                szColor = Annotation.ToHtmlColor(nColor).Substring(1);
                // Only the low byte of the alpha is kept, so 0x1FF becomes "FF", and a single
                // digit such as "5" is padded to "05".
                string szAlpha = (nAlpha & 0xFF).ToString("X");
                while(szAlpha.Length < 2) 
                    szAlpha = "0" + szAlpha;

                string s0 = szColor.Substring(0, 2);
                string s2 = szColor.Substring(2, 2);
                string s4 = szColor.Substring(4, 2);

                // The red and blue pairs swap places behind the alpha; for example, remaining text
                // "FF8000" with alpha 0x80 gives "80" + "00" + "80" + "FF" = "800080FF".
                szColor = szAlpha + s4 + s2 + s0;
            }
            catch (Exception oEx) { }

            return szColor;
        }

        // Convert Kml color (AABBGGRR) to hex ARGB (AARRGGBB)
        //
        public string KmlColor(uint nColor)
        {
            string szColor = "";
            try
            {
                string szKmlColor = nColor.ToString("X");
                // A uint never needs more than eight hex digits, so the padding always leaves
                // exactly eight; for example, 0xFF becomes "000000FF".
                while (szKmlColor.Length < 8)
                    szKmlColor = "0" + szKmlColor;

                string s0 = szKmlColor.Substring(0, 2);
                string s2 = szKmlColor.Substring(2, 2);
                string s4 = szKmlColor.Substring(4, 2);
                string s6 = szKmlColor.Substring(6, 2);

                // The alpha stays first and the blue and red pairs swap; for example, "7F00FF80"
                // gives "7F" + "80" + "FF" + "00" = "7F80FF00".
                szColor = s0 + s6 + s4 + s2;
            }
            catch (Exception oEx) { }

            return szColor;
        }
    }
}
