using System;

namespace PointManVS.utils
{
    /// <summary>
    /// Rectangle of float edges for the shared code, apart from Android.Graphics.RectF.
    /// </summary>
    public class RectF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        /// <summary>
        /// Constructor: all edges 0
        /// </summary>
        public RectF()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public RectF(float fLeft, float fTop, float fRight, float fBottom)
        {
            Left = fLeft;
            Top = fTop;
            Right = fRight;
            Bottom = fBottom;
        }

        /// <summary>
        /// Copies the four edges of oRect
        /// </summary>
        public void Set(RectF oRect)
        {
            Left = oRect.Left;
            Top = oRect.Top;
            Right = oRect.Right;
            Bottom = oRect.Bottom;
        }
    }
}
