using System;
using System.Collections.Generic;
using System.IO;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace PointManVS.Droid
{
    /// <summary>
    /// Makes a NinePatchDrawable from a raw "*.9.png" asset, which the Android build has not
    /// compiled: the 1 pixel border is read (black marks on the top and left edges are the
    /// stretchable parts, on the bottom and right edges the content padding), cut off, and turned
    /// into the serialized nine-patch chunk that NinePatchDrawable takes.
    /// </summary>
    public static class NinePatchChunk
    {
        private const int NO_COLOR = 0x00000001;
        private const int BLACK = unchecked((int)0xFF000000);

        public static Drawable create9PatchDrawable(Context oContext, Stream oPngStream, string szSrcName)
        {
            Bitmap oRaw = BitmapFactory.DecodeStream(oPngStream);
            // An image that does not decode gives no drawable, as Drawable.CreateFromStream.
            if (oRaw == null)
                return null;
            int nWidth = oRaw.Width - 2;
            int nHeight = oRaw.Height - 2;

            List<int> aXDivs = getMarks(oRaw, nWidth, true, 0);
            List<int> aYDivs = getMarks(oRaw, nHeight, false, 0);
            List<int> aXPad = getMarks(oRaw, nWidth, true, oRaw.Height - 1);
            List<int> aYPad = getMarks(oRaw, nHeight, false, oRaw.Width - 1);
            // Without padding marks the stretchable part is the content area, as aapt does.
            if (aXPad.Count == 0)
                aXPad = aXDivs;
            if (aYPad.Count == 0)
                aYPad = aYDivs;
            Rect oPadding = new Rect(
                (aXPad.Count > 0) ? aXPad[0] : 0,
                (aYPad.Count > 0) ? aYPad[0] : 0,
                (aXPad.Count > 0) ? nWidth - aXPad[aXPad.Count - 1] : 0,
                (aYPad.Count > 0) ? nHeight - aYPad[aYPad.Count - 1] : 0);

            Bitmap oBitmap = Bitmap.CreateBitmap(oRaw, 1, 1, nWidth, nHeight);
            oRaw.Recycle();
            return new NinePatchDrawable(oContext.Resources, oBitmap, buildChunk(aXDivs, aYDivs, oPadding), oPadding, szSrcName);
        }

        /// <summary>
        /// Start/end pairs (end exclusive, in border-less coordinates) of the black runs on one
        /// border line: a row (bRow, at y = nLine) or a column (at x = nLine).
        /// </summary>
        private static List<int> getMarks(Bitmap oRaw, int nLength, bool bRow, int nLine)
        {
            List<int> aMarks = new List<int>();
            bool bInside = false;
            for (int n = 0; n < nLength; n++)
            {
                int nPixel = bRow ? oRaw.GetPixel(n + 1, nLine) : oRaw.GetPixel(nLine, n + 1);
                bool bBlack = (nPixel == BLACK);
                if (bBlack != bInside)
                {
                    aMarks.Add(n);
                    bInside = bBlack;
                }
            }
            if (bInside)
                aMarks.Add(nLength);
            return aMarks;
        }

        /// <summary>
        /// The serialized Res_png_9patch: flag, div and color counts, two unused offsets, the
        /// padding, an unused offset, then the x divs, y divs and one color per region, all in
        /// native byte order.
        /// </summary>
        private static byte[] buildChunk(List<int> aXDivs, List<int> aYDivs, Rect oPadding)
        {
            int nColors = (aXDivs.Count + 1) * (aYDivs.Count + 1);
            using (MemoryStream oOut = new MemoryStream())
            {
                oOut.WriteByte(1);
                oOut.WriteByte((byte)aXDivs.Count);
                oOut.WriteByte((byte)aYDivs.Count);
                oOut.WriteByte((byte)nColors);
                writeInt(oOut, 0);
                writeInt(oOut, 0);
                writeInt(oOut, oPadding.Left);
                writeInt(oOut, oPadding.Right);
                writeInt(oOut, oPadding.Top);
                writeInt(oOut, oPadding.Bottom);
                writeInt(oOut, 0);
                foreach (int nDiv in aXDivs)
                    writeInt(oOut, nDiv);
                foreach (int nDiv in aYDivs)
                    writeInt(oOut, nDiv);
                for (int n = 0; n < nColors; n++)
                    writeInt(oOut, NO_COLOR);
                return oOut.ToArray();
            }
        }

        private static void writeInt(MemoryStream oOut, int nValue)
        {
            byte[] aBytes = BitConverter.GetBytes(nValue);
            oOut.Write(aBytes, 0, aBytes.Length);
        }
    }
}
