/*
 * Draws a compass image in perspective, turned to follow the device's magnetic heading from
 * Xamarin.Essentials. Start subscribes to compass readings. Each reading goes through
 * setDirection, which loads the compass bitmap on first use, builds a flat rotation about the
 * bitmap centre, tilts it with a Camera and scales it to the view size. PostInvalidate then
 * schedules OnDraw to paint the bitmap with that matrix, and getCompassBmp paints the same matrix
 * into a fresh bitmap. The view size comes from setDefaultSizeByPhoto or, once laid out, from
 * OnMeasure, but only setDirection reads it, so a size change shows after the next setDirection.
 */
using System;
using Xamarin.Essentials;
using Android.Graphics;
using Android.Content;
using Android.Views;
using Android.Util;

namespace PointManVS.Droid.ui
{
    public class CompassView : View
    {
        /// <summary>
        /// Last heading in degrees given to setDirection, returned unchanged by
        /// getCompassDirection.
        /// </summary>
        protected float m_dDegrees;
        protected Bitmap m_oCompassBitmap;
        /// <summary>
        /// Rebuilt from scratch on every setDirection and shared by OnDraw and getCompassBmp.
        /// </summary>
        protected Matrix m_oRotationMatrix;
        protected bool m_bForwardFacingCameraHardware;    // false - backward camera
        /// <summary>
        /// Default size in pixels, replaced by setDefaultSizeByPhoto or OnMeasure; setDirection
        /// divides these by the bitmap size to get its scale.
        /// </summary>
        protected int m_nViewWidth = 150;
        protected int m_nViewHeight = 38;
        protected Paint m_oPaint = new Paint();
        /// <summary>
        /// Guards Start and Stop so the reading handler is attached at most once and detached only
        /// after being attached.
        /// </summary>
        protected bool m_bInit = false;
        protected SensorSpeed m_oSpeed = SensorSpeed.UI;

        public CompassView(Context context) : base(context)
        {
        }

        public CompassView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CompassView(Context oContext, IAttributeSet attrs, int defStyle) : base(oContext, attrs, defStyle)
        {
        }

        public void setDefaultSizeByPhoto(int nPhotoWidth, int nPhotoHeight)
        {
            // Scale grows with the photo's longer side against 640 and never goes below 1, e.g.
            // 1920x1080 gives 3.0 and a 450x114 view, while 480x320 gives 0.75, clamped to 1, so
            // the view stays 150x38.
            double dScale = (double)Math.Max(nPhotoHeight, nPhotoWidth) / 640.0;
            if (dScale < 1) dScale = 1;

            m_nViewHeight = (int)(38.0 * dScale);
            m_nViewWidth = (int)(150.0 * dScale);
        }

        public int getCompassWidth()
        {
            return m_nViewWidth;
        }

        public int getCompassHeight()
        {
            return m_nViewHeight;
        }

        protected override void OnMeasure(int nWidthMeasureSpec, int nHeightMeasureSpec)
        {
            base.OnMeasure(nWidthMeasureSpec, nHeightMeasureSpec);

            try {
                // GetSize ignores the spec mode, so whatever size the parent offers overwrites the
                // photo-based defaults.
                m_nViewWidth = Android.Views.View.MeasureSpec.GetSize(nWidthMeasureSpec);
                m_nViewHeight = Android.Views.View.MeasureSpec.GetSize(nHeightMeasureSpec);
            }
            catch (Exception oEx) {
                App.e("CompassView.onMeasure", oEx);
            }
        }

        public void setCameraHardwareDirection(bool bForwardFacingCameraHardware)
        {
            try {
                m_bForwardFacingCameraHardware = bForwardFacingCameraHardware;
            }
            catch (Exception oEx) {
                App.e("CompassView.setCameraDirection", oEx);
            }
        }


        public float getCompassDirection()
        {
            return m_dDegrees;
        }

        public Bitmap getCompassBmp()
        {
            try {
                // The new bitmap has the view's size because the matrix already maps the compass
                // into view coordinates; any exception, including one from a missing bitmap or
                // matrix, is logged and null is returned.
                Bitmap ret = Bitmap.CreateBitmap(m_nViewWidth, m_nViewHeight, Bitmap.Config.Argb8888);
                Canvas oCanvas = new Canvas(ret);

                m_oPaint.AntiAlias = true;
                oCanvas.DrawBitmap(m_oCompassBitmap, m_oRotationMatrix, m_oPaint);

                return ret;
            }
            catch (Exception oEx) {
                App.e("CompassView.getCompassBmp", oEx);
            }

            return null;
        }

        public void setDirection(float dDegrees)
        {
            try {
                // Loaded once and kept; InScaled false stops density scaling, so the pixel sizes
                // used below are the resource's own.
                if (m_oCompassBitmap == null) {
                    // Load an BitmapFactory.Options object
                    BitmapFactory.Options options = new BitmapFactory.Options();

                    // Allow decoder to return the original file size
                    options.InScaled = false;
                    m_oCompassBitmap = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.compass_standard, options);
                }


                m_dDegrees = dDegrees;

                // Calculate view center point and focal length
                float dCompassDegrees = m_dDegrees;
                // Integer division happens before the float conversion, so an odd width of 301
                // gives a centre of 150.
                float fxPixels = m_oCompassBitmap.Width / 2;
                float fyPixels = m_oCompassBitmap.Height / 2;
                float ucPixels = fxPixels;
                float vcPixels = fyPixels;

                // Compute sin & cos of compass degrees
                float compassSinDegrees = (float)(System.Math.PI / 180.0 * (float)dCompassDegrees);
                float xSinDegrees = (float)System.Math.Sin((double)compassSinDegrees);
                float xCosDegrees = (float)System.Math.Cos((double)compassSinDegrees);

                // Calculate camera transformation matrix
                float[] transMatrixElements = new float[9];

                // Row-major 3x3 affine matrix with x' = cos*x + sin*y + tx and y' = -sin*x + cos*y
                // + ty, the transpose of what Matrix.SetRotate builds, so it turns the image the
                // opposite way to SetRotate.
                transMatrixElements[0] = xCosDegrees;
                transMatrixElements[1] = xSinDegrees;
                // Translation chosen so the bitmap centre maps to itself, e.g. 90 degrees with
                // centre (100,100): tx = 100 - 0 - 100 = 0, ty = 100 - 0 + 100 = 200, and
                // (100,100) maps to (100, -100 + 200) = (100,100).
                transMatrixElements[2] = fxPixels - transMatrixElements[0] * ucPixels -
                        transMatrixElements[1] * vcPixels;

                transMatrixElements[4] = xCosDegrees;
                transMatrixElements[3] = -xSinDegrees;
                transMatrixElements[5] = fyPixels - transMatrixElements[4] * vcPixels -
                        transMatrixElements[3] * ucPixels;

                transMatrixElements[6] = 0;
                transMatrixElements[7] = 0;
                transMatrixElements[8] = 1;


                m_oRotationMatrix = new Matrix();

                // Assign Android matrix elements with calculated array
                m_oRotationMatrix.SetValues(transMatrixElements);

                // Rotate the matrix according to X,Y,Z axis
                // This can achieve a nice "perspective" effect
                Matrix oPerMatrix = new Matrix();
                Camera camera = new Camera();
                // Tilts the image 50 degrees about the X axis; the Camera matrix pivots at the
                // origin, so the translations that follow move the centre to the origin first and
                // afterwards back to horizontal centre and half height.
                camera.RotateX(50);
                camera.RotateY(0);
                camera.RotateZ(0);

                // Generate rotation matrix
                camera.GetMatrix(oPerMatrix); //4.0 API

                // Move Matrix Up left
                oPerMatrix.PreTranslate(-fxPixels, -fyPixels);

                // Move Matrix to down to center
                oPerMatrix.PostTranslate(fxPixels, fyPixels / 2);

                // Concatenate current matrix with rotation
                m_oRotationMatrix.PostConcat(oPerMatrix);

                // Transform view width & height to compass bitmap ratio
                float svgWidth = m_oCompassBitmap.Width;
                // The view height is matched to a quarter of the bitmap height, e.g. a 400x400
                // bitmap in a 150x38 view gives scales 0.375 and 38/100 = 0.38.
                float svgHeight = m_oCompassBitmap.Height / 4;
                float nScaleX = (float)m_nViewWidth / svgWidth;
                float nScaleY = (float)m_nViewHeight / svgHeight;

                // PostScale applies after rotation and tilt, scaling the final coordinates about
                // the origin.
                m_oRotationMatrix.PostScale(nScaleX, nScaleY);
            }
            catch (Exception oEx) {
                App.e("CompassView.setDirection", oEx);
            }
        }

        protected override void OnDraw(Canvas oCanvas)
        {
            try {
                if (m_oCompassBitmap == null) {
                    // A draw before any reading builds the bitmap and a heading-0 matrix so
                    // DrawBitmap has both.
                    this.setDirection(0);
                }

                m_oPaint.AntiAlias = true;
                oCanvas.DrawBitmap(m_oCompassBitmap, m_oRotationMatrix, m_oPaint);
            }
            catch (Exception oEx) {
                App.e("CompassView.onDraw", oEx);
            }
        }

        public bool Start()
        {
            try {
                if (m_bInit == false) {
                    // Calling Start again while started skips this and still returns true; false
                    // means an exception was logged.
                    Compass.ReadingChanged += OnCompassReadingChanged;
                    Compass.Start(m_oSpeed);
                    m_bInit = true;
                }

                return true;
            }
            catch (Exception oEx) {
                App.e("CompassView.start", oEx);
            }

            return false;
        }

        public bool Stop()
        {
            try {
                if (m_bInit == true) {
                    Compass.Stop();
                    Compass.ReadingChanged -= OnCompassReadingChanged;
                    m_bInit = false;
                }

                return true;
            }
            catch (Exception oEx) {
                App.e("CompassView.stop", oEx);
            }

            return false;
        }

        void OnCompassReadingChanged(object sender, CompassChangedEventArgs oArgs)
        {
            try {
                CompassData data = oArgs.Reading;
                // Uses the magnetic heading, not true north.
                float dCompass = (float)data.HeadingMagneticNorth;

                setDirection(dCompass);
                // PostInvalidate queues a redraw and may be called from any thread.
                PostInvalidate();
            }
            catch (Exception oEx) {
                App.e("CanvasView.OnCompassReadingChanged", oEx);
            }
        }

        /// <summary>
        /// Resolves a string resource, giving an empty string if the lookup throws.
        /// </summary>
        protected string sz(int nRes)
        {
            try {
                return Context.GetString(nRes);
            }
            catch (Exception oEx) {
                App.e("sz", oEx);
            }

            return "";
        }

    }
}
