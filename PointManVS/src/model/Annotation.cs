/*
 * An annotation is a markup shape on a document page. It has an identifier, a type code, a color,
 * an alpha, a line width, a page index and optional stroke point arrays. Its position is held
 * twice: m_oRectNative in document coordinates and m_oRectDraw in on-screen coordinates. Callers
 * keep the two in step with the paired conversion methods, which use a margin offset, a scale, and
 * either scroll offsets or a rotation of 0, 90, 180 or 270 degrees. New identifiers get an "ann_"
 * prefix. Identifiers starting with "p" count as legacy ones and carry a page-annotation index
 * after the first underscore.
 */
using System;
using System.Collections.Generic;

using PointManVS.utils;

namespace PointManVS.model
{
    public class Annotation 
    {
        /// <summary>
        /// Type codes stored in m_nType; no code 1 is defined here.
        /// </summary>
        public const int TYPE_OVAL = 0;
        public const int TYPE_RECT = 2;
        public const int TYPE_LINE = 3;
        public const int TYPE_CHECK = 4;
        public const int TYPE_CIRC_VALVE = 5;
        public const int TYPE_CIRC_METER = 6;
        public const int TYPE_CIRC_TEE = 7;
        public const int TYPE_CIRC_ELBOW = 8;
        public const int TYPE_IMAGE = 9;
        public const int TYPE_SIGNATURE = 10;
        public const int TYPE_PENCIL = 11;
        public const int TYPE_SIGN_IMAGE = 12;
        /// <summary>
        /// Colors are 32-bit values; ToHtmlColor keeps only their low 24 bits, so the top byte
        /// never reaches the HTML form.
        /// </summary>
        public const uint DEFAULT_COLOR = 0xffff0000;
        public const uint SIGNATURE_COLOR = 0xff0000af;
        public string m_szID = "";
        public int m_nType;
        /// <summary>
        /// Rectangle in document (native) coordinates; SetPageFromNativeRect reads it and the
        /// conversion methods derive m_oRectDraw from it or write it back from m_oRectDraw.
        /// </summary>
        public RectF m_oRectNative;
        /// <summary>
        /// Rectangle in screen coordinates, only meaningful for the margin, scale and scroll or
        /// rotation last passed to a conversion method.
        /// </summary>
        public RectF m_oRectDraw;
        public uint m_nColor = DEFAULT_COLOR;
        public int m_nAlpha = 128;
        public int m_nLineWidth = 9;
        /// <summary>
        /// Zero-based page index computed by SetPageFromNativeRect from the native top edge.
        /// </summary>
        public int m_nPageIndex;
        public float[][] m_ppLines;

        public Annotation()
        {
            // Every constructed annotation gets a fresh ID here, so Dup must overwrite it
            // afterwards to keep the original's ID.
            m_szID = getNextID();
            m_oRectNative = new RectF();
            m_oRectDraw = new RectF();
        }
        public bool IsLegacyAnn()
        {
            return IsLegacyAnn(m_szID);
        }
        public int GetLegacyPageAnnIndex()
        {
            return GetLegacyPageAnnIndex(m_szID);
        }
        public static string getNextID()
        {
            return "ann_" + PointManVS.utils.UidUtils.localUid();
        }
        public static bool IsLegacyAnn(string szID)
        {
            // szID must not be null, since StartsWith is called on it directly.
            return szID.StartsWith("p");
        }
        public static string ToHtmlColor(uint nColor)
        {
            // Example: 0xff0000af masks to 0xaf, formats as "AF", is padded to "0000AF" and
            // returns "#0000AF"; hex digits come out upper case.
            uint nMask = 0xffffff & nColor;
            string szColor = nMask.ToString("X");
            while (szColor.Length < 6)
            {
                szColor = "0" + szColor;
            }
            return "#" + szColor;
        }
        public static int GetLegacyPageAnnIndex(string szID)
        {
            try
            {
                // Takes the second underscore-separated segment: "p3_7_x" splits to "p3", "7", "x"
                // and yields 7. A missing segment or a non-numeric one throws inside the try, is
                // logged, and the method returns -1.
                return int.Parse(szID.Split(new char[] { '_' })[1]);
            }
            catch (Exception e)
            {
                App.e("Annotation.GetLegacyPageAnnIndex", e);
            }
            return -1;
        }
        public Annotation Dup()
        {
            // The new object already holds its own RectF instances, which are then filled from
            // this one's rectangles rather than replaced.
            Annotation o = new Annotation();
            // The copy keeps the same ID, so the original and its duplicate cannot be told apart
            // by ID.
            o.m_szID = m_szID;
            o.m_nType = m_nType;
            o.m_oRectNative.Set(m_oRectNative);
            o.m_oRectDraw.Set(m_oRectDraw);
            o.m_nColor = m_nColor;
            o.m_nPageIndex = m_nPageIndex;
            o.m_nAlpha = m_nAlpha;
            o.m_nLineWidth = m_nLineWidth;
            // Array assignment copies the reference, so the duplicate and the original share the
            // same stroke point arrays and changes through one show in the other.
            o.m_ppLines = m_ppLines;
            return o;
        }
        public static List<Annotation> Dup(List<Annotation> oOrig)
        {
            // A null list yields null rather than an empty list; a null element inside a non-null
            // list would throw when Dup is called on it.
            if (oOrig == null)
            {
                return null;
            }
            List<Annotation> v = new List<Annotation>();
            for (int i = 0; i < oOrig.Count; i++)
            {
                v.Add(oOrig[i].Dup());
            }
            return v;
        }
        /// <summary>
        /// Assumes oNativePageLocs is ordered top to bottom. It picks the first page whose bottom
        /// lies strictly below the annotation's top. Example: bottoms 1000 and 2000, top 1500 gives
        /// index 1; top exactly 1000 also gives 1. A top beyond every bottom leaves the index equal
        /// to Count, one past the last page.
        /// </summary>
        public void SetPageFromNativeRect(List<RectF> oNativePageLocs)
        {
            float dTop = m_oRectNative.Top;
            int i = 0;
            for (; i < oNativePageLocs.Count; i++)
            {
                float dBottom = oNativePageLocs[i].Bottom;
                if (dTop < dBottom)
                {
                    break;
                }
            }
            m_nPageIndex = i;
        }
        /// <summary>
        /// Screen value = (native - scroll) * scale + margin. Example: native top 500, scroll Y
        /// 200, scale 2, margin top 10 gives (300 * 2) + 10 = 610. A zero scale is logged and
        /// replaced by 1 so the method never multiplies everything to the margin.
        /// </summary>
        public void SetRectDrawFromNativeRect(RectF oMarginRect, double dScale, float dScrollX, float dScrollY)
        {
            if (dScale == 0)
            {
                dScale = 1;
                App.e("FormLocation.SetRectDrawFromNativeRect", "Scale is 0!");
            }
            m_oRectDraw.Top    = (float)((m_oRectNative.Top    - dScrollY) * dScale) + oMarginRect.Top;
            m_oRectDraw.Bottom = (float)((m_oRectNative.Bottom - dScrollY) * dScale) + oMarginRect.Top;
            m_oRectDraw.Left   = (float)((m_oRectNative.Left   - dScrollX) * dScale) + oMarginRect.Left;
            m_oRectDraw.Right  = (float)((m_oRectNative.Right  - dScrollX) * dScale) + oMarginRect.Left;
        }
        /// <summary>
        /// Inverse of the scrolled conversion: native = (screen - margin) / scale + scroll, so 610
        /// with margin 10, scale 2 and scroll 200 returns to 500. A zero scale becomes 1 to avoid
        /// dividing by zero.
        /// </summary>
        public void SetRectNativeFromDrawRect(RectF oMarginRect, double dScale, float dScrollX, float dScrollY)
        {
            if (dScale == 0)
            {
                dScale = 1;
                App.e("Annotation.SetRectNativeFromDrawRect", "Scale is 0!");
            }
            m_oRectNative.Top    = (float)((m_oRectDraw.Top    - oMarginRect.Top ) / dScale) + dScrollY;
            m_oRectNative.Bottom = (float)((m_oRectDraw.Bottom - oMarginRect.Top ) / dScale) + dScrollY;
            m_oRectNative.Left   = (float)((m_oRectDraw.Left   - oMarginRect.Left) / dScale) + dScrollX;
            m_oRectNative.Right  = (float)((m_oRectDraw.Right  - oMarginRect.Left) / dScale) + dScrollX;
        }
        /// <summary>
        /// Maps native to screen for a page shown at a rotation, without scroll. Rotation values
        /// other than 0, 90, 180 and 270 leave m_oRectDraw unchanged.
        /// </summary>
        public void SetRectDrawFromNativeRect(RectF oMarginRect, double dScale, int nRotate, int nNativeWidth, int nNativeHeight)
        {
            if (dScale == 0)
            {
                dScale = 1;
                App.e("Annotation.SetRectDrawFromNativeRect", "Scale is 0!");
            }
            if (nRotate == 0)
            {
                m_oRectDraw.Top    = (float)( m_oRectNative.Top    *dScale) + oMarginRect.Top;
                m_oRectDraw.Bottom = (float)( m_oRectNative.Bottom *dScale) + oMarginRect.Top;
                m_oRectDraw.Left   = (float)( m_oRectNative.Left   *dScale) + oMarginRect.Left;
                m_oRectDraw.Right  = (float)( m_oRectNative.Right  *dScale) + oMarginRect.Left;
            }
            else if (nRotate == 90)
            {
                m_oRectDraw.Top    = (float)( m_oRectNative.Left   *dScale) + oMarginRect.Top;
                m_oRectDraw.Bottom = (float)( m_oRectNative.Right  *dScale) + oMarginRect.Top;
                m_oRectDraw.Left   = (float)((nNativeHeight - m_oRectNative.Bottom)*dScale) + oMarginRect.Left;
                m_oRectDraw.Right  = (float)((nNativeHeight - m_oRectNative.Top   )*dScale) + oMarginRect.Left;
            }
            else if (nRotate == 180)
            {
                m_oRectDraw.Top    = (float)((nNativeHeight - m_oRectNative.Bottom)*dScale) + oMarginRect.Top;
                m_oRectDraw.Bottom = (float)((nNativeHeight - m_oRectNative.Top   )*dScale) + oMarginRect.Top;
                m_oRectDraw.Left   = (float)((nNativeWidth  - m_oRectNative.Right )*dScale) + oMarginRect.Left;
                m_oRectDraw.Right  = (float)((nNativeWidth  - m_oRectNative.Left  )*dScale) + oMarginRect.Left;
            }
            else if (nRotate == 270)
            {
                m_oRectDraw.Top    = (float)((nNativeWidth  - m_oRectNative.Right )*dScale) + oMarginRect.Top;
                m_oRectDraw.Bottom = (float)((nNativeWidth  - m_oRectNative.Left  )*dScale) + oMarginRect.Top;
                m_oRectDraw.Left   = (float)( m_oRectNative.Top                    *dScale) + oMarginRect.Left;
                m_oRectDraw.Right  = (float)( m_oRectNative.Bottom                 *dScale) + oMarginRect.Left;
            }
        }
        /// <summary>
        /// Each rotation branch inverts the matching branch of the rotated
        /// SetRectDrawFromNativeRect; this method also ignores scroll. An unlisted rotation leaves
        /// m_oRectNative unchanged.
        /// </summary>
        public void SetRectNativeFromDrawRect(RectF oMarginRect, double dScale, int nRotate, int nNativeWidth, int nNativeHeight)
        {
            if (dScale == 0)
            {
                dScale = 1;
                App.e("Annotation.SetRectNativeFromDrawRect", "Scale is 0!");
            }
            if (nRotate == 0)
            {
                m_oRectNative.Top    = (float)((m_oRectDraw.Top    - oMarginRect.Top )/dScale);
                m_oRectNative.Bottom = (float)((m_oRectDraw.Bottom - oMarginRect.Top )/dScale);
                m_oRectNative.Left   = (float)((m_oRectDraw.Left   - oMarginRect.Left)/dScale);
                m_oRectNative.Right  = (float)((m_oRectDraw.Right  - oMarginRect.Left)/dScale);
            }
            else if (nRotate == 90)
            {
                // Tracing the 90-degree example back: screen right 900 gives top 1000 - 900 = 100
                // and screen left 700 gives bottom 300. The nested W - (W - x) in the next two
                // lines reduces to x, so left is 50 and right is 80.
                m_oRectNative.Top    = (float)(nNativeHeight - ((m_oRectDraw.Right  - oMarginRect.Left)/dScale));
                m_oRectNative.Bottom = (float)(nNativeHeight - ((m_oRectDraw.Left   - oMarginRect.Left)/dScale));
                m_oRectNative.Left   = (float)(nNativeWidth  - (nNativeWidth - (m_oRectDraw.Top    - oMarginRect.Top )/dScale));
                m_oRectNative.Right  = (float)(nNativeWidth  - (nNativeWidth - (m_oRectDraw.Bottom - oMarginRect.Top )/dScale));
            }
            else if (nRotate == 180)
            {
                m_oRectNative.Top    = (float)(nNativeHeight - ((m_oRectDraw.Bottom - oMarginRect.Top )/dScale));
                m_oRectNative.Bottom = (float)(nNativeHeight - ((m_oRectDraw.Top    - oMarginRect.Top )/dScale));
                m_oRectNative.Left   = (float)(nNativeWidth  - ((m_oRectDraw.Right  - oMarginRect.Left)/dScale));
                m_oRectNative.Right  = (float)(nNativeWidth  - ((m_oRectDraw.Left   - oMarginRect.Left)/dScale));
            }
            else if (nRotate == 270)
            {
                // The nested H - (H - x) reduces to x, so the native bottom is the screen right
                // offset over scale, and the native top comes from the screen left offset.
                m_oRectNative.Bottom = (float)(nNativeHeight - (nNativeHeight - (m_oRectDraw.Right  - oMarginRect.Left)/dScale));
                m_oRectNative.Top    = (float)(nNativeHeight - (nNativeHeight - (m_oRectDraw.Left   - oMarginRect.Left)/dScale));
                m_oRectNative.Right  = (float)(nNativeWidth  - (m_oRectDraw.Top    - oMarginRect.Top )/dScale);
                m_oRectNative.Left   = (float)(nNativeWidth  - (m_oRectDraw.Bottom - oMarginRect.Top )/dScale);
            }
        }
	};
}
