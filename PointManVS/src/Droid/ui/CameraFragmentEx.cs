using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

using PointManVS.model;

namespace PointManVS.Droid.ui
{
    /// <summary>
    /// Camera screen of PhotoPage: a Camera2 preview of the back camera with a shutter and a cancel
    /// button, and for map photos the compass and GPS accuracy overlays. The shutter locks focus,
    /// runs the exposure precapture when needed and takes one JPEG into the file given to OnInit;
    /// the listeners in SurfaceTextureExListener.cs drive the steps. When both the capture and the
    /// file write are done, OnPhotoTaken reports the heading and location through the callback.
    /// </summary>
    public class CameraFragmentEx : Fragment
    {
        public delegate void CameraFragmentEx_OnComplete(bool bOK, double dCompass, GeoPointPedigree oLocation);

        // Steps of a still capture, kept in m_nState.
        public const int STATE_PREVIEW = 0;
        public const int STATE_WAITING_LOCK = 1;
        public const int STATE_WAITING_PRECAPTURE = 2;
        public const int STATE_WAITING_NON_PRECAPTURE = 3;
        public const int STATE_PICTURE_TAKEN = 4;

        // Values of the Camera2 capture result and request keys (CaptureResult / CaptureRequest).
        public const int CONTROL_AE_STATE_CONVERGED = 2;
        public const int CONTROL_AE_STATE_FLASH_REQUIRED = 4;
        public const int CONTROL_AE_STATE_PRECAPTURE = 5;
        public const int CONTROL_AF_STATE_PASSIVE_FOCUSED = 2;
        public const int CONTROL_AF_STATE_FOCUSED_LOCKED = 4;
        public const int CONTROL_AF_STATE_NOT_FOCUSED_LOCKED = 5;
        public const int CONTROL_AF_MODE_CONTINUOUS_PICTURE = 4;
        public const int CONTROL_AF_TRIGGER_START = 1;
        public const int CONTROL_AF_TRIGGER_CANCEL = 2;
        public const int CONTROL_AE_PRECAPTURE_TRIGGER_START = 1;
        public const int CONTROL_AE_MODE_ON_AUTO_FLASH = 2;
        public const int LENS_FACING_FRONT = 0;

        /// <summary>
        /// Largest preview size asked of the camera.
        /// </summary>
        protected const int MAX_PREVIEW_WIDTH = 1920;
        protected const int MAX_PREVIEW_HEIGHT = 1080;

        public int m_nState = STATE_PREVIEW;
        public CameraDevice m_oCameraDevice;
        public CameraCaptureSession m_oCaptureSession;
        public CaptureRequest.Builder m_oPreviewRequestBuilder;
        public CaptureRequest m_oPreviewRequest;
        public CameraCaptureListener m_oCaptureCallback;
        public Handler m_oBackgroundHandler;
        /// <summary>
        /// Held while the camera opens or closes, so the fragment is not closed half open.
        /// </summary>
        public Java.Util.Concurrent.Semaphore m_oCameraOpenCloseLock = new Java.Util.Concurrent.Semaphore(1);
        /// <summary>
        /// The still capture and the JPEG write end in either order; the second one reports the
        /// photo.
        /// </summary>
        public bool m_bIsCaptureCallbackComplete;
        public bool m_bIsImageAvailableCallbackComplete;

        protected string m_szFile;
        protected bool m_bForm;
        /// <summary>
        /// Size of the form field the photo is for (0 for map photos).
        /// </summary>
        protected float m_dFinalWidth;
        protected float m_dFinalHeight;
        protected CameraFragmentEx_OnComplete m_fnOnComplete;

        protected string m_szCameraId;
        protected int m_nSensorOrientation;
        protected bool m_bFlashSupported;
        protected Size m_oPreviewSize;
        protected ImageReader m_oImageReader;
        protected HandlerThread m_oBackgroundThread;
        protected TextureView m_oTextureView;
        protected SurfaceTextureExListener m_oSurfaceTextureListener;
        protected CameraStateListener m_oStateCallback;
        protected CompassView m_oCompassView;
        protected GpsView m_oGpsView;
        protected bool m_bCompassOn;

        public static CameraFragmentEx NewInstance()
        {
            return new CameraFragmentEx();
        }

        public CameraFragmentEx()
        {
            m_oCaptureCallback = new CameraCaptureListener(this);
            m_oStateCallback = new CameraStateListener(this);
            m_oSurfaceTextureListener = new SurfaceTextureExListener(this);
        }

        /// <summary>
        /// szFile receives the JPEG. bForm: a photo for a form field of dFinalWidth x dFinalHeight,
        /// taken without the compass and GPS overlays. fn is called once, with false on cancel.
        /// </summary>
        public void OnInit(string szFile, bool bForm, float dFinalWidth, float dFinalHeight, CameraFragmentEx_OnComplete fn)
        {
            m_szFile = szFile;
            m_bForm = bForm;
            m_dFinalWidth = dFinalWidth;
            m_dFinalHeight = dFinalHeight;
            m_fnOnComplete = fn;
        }

        #region Fragment

        /// <summary>
        /// Preview on top, overlays above it for map photos, buttons at the bottom.
        /// </summary>
        public override View OnCreateView(LayoutInflater oInflater, ViewGroup oContainer, Bundle oSavedInstanceState)
        {
            Context oContext = Activity;
            LinearLayout oRoot = new LinearLayout(oContext);
            oRoot.Orientation = Orientation.Vertical;
            oRoot.SetBackgroundColor(Color.Black);
            try
            {
                if (!m_bForm)
                {
                    LinearLayout oOverlays = new LinearLayout(oContext);
                    oOverlays.Orientation = Orientation.Horizontal;
                    m_oGpsView = new GpsView(oContext);
                    m_oGpsView.Id = Resource.Id.gps;
                    TextView oGpsLabel = new TextView(oContext);
                    oGpsLabel.Id = Resource.Id.gps_label;
                    m_oGpsView.AddView(oGpsLabel);
                    oOverlays.AddView(m_oGpsView, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
                    m_oCompassView = new CompassView(oContext);
                    m_oCompassView.Id = Resource.Id.compass;
                    m_oCompassView.setCameraHardwareDirection(true);
                    oOverlays.AddView(m_oCompassView, new LinearLayout.LayoutParams(dip2px(150), dip2px(38)));
                    oRoot.AddView(oOverlays, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
                }

                m_oTextureView = new TextureView(oContext);
                m_oTextureView.Id = Resource.Id.texture;
                oRoot.AddView(m_oTextureView, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1f));

                LinearLayout oButtons = new LinearLayout(oContext);
                oButtons.Orientation = Orientation.Horizontal;
                Button oCancel = new Button(oContext);
                oCancel.Id = Resource.Id.btn_cancel;
                oCancel.Text = App.r("menu_cancel");
                oCancel.Click += (oSender, oArgs) => OnCancel();
                oButtons.AddView(oCancel, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
                Button oShutter = new Button(oContext);
                oShutter.Id = Resource.Id.btn_shutter;
                oShutter.Text = App.r("menu_capture");
                oShutter.Click += (oSender, oArgs) => TakePicture();
                oButtons.AddView(oShutter, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
                oRoot.AddView(oButtons, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.OnCreateView", oEx);
            }
            return oRoot;
        }

        /// <summary>
        /// The camera opens when the preview surface is there: now, or later through
        /// SurfaceTextureExListener.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            try
            {
                StartBackgroundThread();
                if (m_oTextureView.IsAvailable)
                    OpenCamera(m_oTextureView.Width, m_oTextureView.Height);
                else
                    m_oTextureView.SurfaceTextureListener = m_oSurfaceTextureListener;

                if (m_oCompassView != null)
                    m_bCompassOn = m_oCompassView.Start();
                if (m_oGpsView != null)
                    m_oGpsView.Start();
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.OnResume", oEx);
            }
        }

        public override void OnPause()
        {
            try
            {
                CloseCamera();
                StopBackgroundThread();
                if (m_oCompassView != null)
                    m_oCompassView.Stop();
                m_bCompassOn = false;
                if (m_oGpsView != null)
                    m_oGpsView.Stop(false);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.OnPause", oEx);
            }
            base.OnPause();
        }

        #endregion

        #region Camera

        /// <summary>
        /// Picks the first camera that does not face the user, its largest JPEG size and a preview
        /// size that fits the view, then opens it; CameraStateListener continues.
        /// </summary>
        public void OpenCamera(int nWidth, int nHeight)
        {
            bool bLocked = false;
            try
            {
                Activity oActivity = Activity;
                CameraManager oManager = (CameraManager)oActivity.GetSystemService(Context.CameraService);
                SetUpCameraOutputs(oManager, nWidth, nHeight);
                if (m_szCameraId == null)
                {
                    ShowToast("No camera");
                    return;
                }
                ConfigureTransform(nWidth, nHeight);
                if (!m_oCameraOpenCloseLock.TryAcquire(2500, Java.Util.Concurrent.TimeUnit.Milliseconds))
                    throw new Exception("Time out waiting to lock camera opening.");
                bLocked = true;
                // CameraStateListener releases the lock once the camera answers.
                oManager.OpenCamera(m_szCameraId, m_oStateCallback, m_oBackgroundHandler);
            }
            catch (Exception oEx)
            {
                // The camera will not answer, so the lock is given back here.
                if (bLocked)
                    m_oCameraOpenCloseLock.Release();
                App.e("CameraFragmentEx.OpenCamera", oEx);
            }
        }

        protected void SetUpCameraOutputs(CameraManager oManager, int nWidth, int nHeight)
        {
            foreach (string szCameraId in oManager.GetCameraIdList())
            {
                CameraCharacteristics oCharacteristics = oManager.GetCameraCharacteristics(szCameraId);
                Java.Lang.Integer oFacing = (Java.Lang.Integer)oCharacteristics.Get(CameraCharacteristics.LensFacing);
                if (oFacing != null && oFacing.IntValue() == LENS_FACING_FRONT)
                    continue;
                StreamConfigurationMap oMap = (StreamConfigurationMap)oCharacteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                if (oMap == null)
                    continue;

                // Largest JPEG size; ImageSaver scales the saved file down afterwards.
                CompareSizesByArea oCompare = new CompareSizesByArea();
                Size[] aJpegSizes = oMap.GetOutputSizes((int)ImageFormatType.Jpeg);
                Size oLargest = aJpegSizes[0];
                foreach (Size oSize in aJpegSizes)
                {
                    if (oCompare.Compare(oSize, oLargest) > 0)
                        oLargest = oSize;
                }
                m_oImageReader = ImageReader.NewInstance(oLargest.Width, oLargest.Height, ImageFormatType.Jpeg, 2);
                m_oImageReader.SetOnImageAvailableListener(new ImageAvailableListener(this, new Java.IO.File(m_szFile)), m_oBackgroundHandler);

                Java.Lang.Integer oSensorOrientation = (Java.Lang.Integer)oCharacteristics.Get(CameraCharacteristics.SensorOrientation);
                m_nSensorOrientation = (oSensorOrientation != null) ? oSensorOrientation.IntValue() : 90;
                // The sensor is landscape; with the display upright the view is turned for it.
                bool bSwapped = (m_nSensorOrientation == 90 || m_nSensorOrientation == 270) == isDisplayUpright();
                int nViewWidth = bSwapped ? nHeight : nWidth;
                int nViewHeight = bSwapped ? nWidth : nHeight;
                m_oPreviewSize = ChooseOptimalSize(oMap.GetOutputSizes(Java.Lang.Class.FromType(typeof(SurfaceTexture))), nViewWidth, nViewHeight, oLargest);

                Java.Lang.Boolean oFlash = (Java.Lang.Boolean)oCharacteristics.Get(CameraCharacteristics.FlashInfoAvailable);
                m_bFlashSupported = (oFlash != null) && oFlash.BooleanValue();
                m_szCameraId = szCameraId;
                return;
            }
        }

        /// <summary>
        /// The smallest size with the aspect ratio of oAspect that covers the view, else the
        /// largest that fits MAX_PREVIEW_*, else the first one offered.
        /// </summary>
        protected static Size ChooseOptimalSize(Size[] aChoices, int nViewWidth, int nViewHeight, Size oAspect)
        {
            CompareSizesByArea oCompare = new CompareSizesByArea();
            Size oBigEnough = null;
            Size oNotBigEnough = null;
            foreach (Size oSize in aChoices)
            {
                if (oSize.Width > MAX_PREVIEW_WIDTH || oSize.Height > MAX_PREVIEW_HEIGHT)
                    continue;
                if ((long)oSize.Height * oAspect.Width != (long)oSize.Width * oAspect.Height)
                    continue;
                if (oSize.Width >= nViewWidth && oSize.Height >= nViewHeight)
                {
                    if (oBigEnough == null || oCompare.Compare(oSize, oBigEnough) < 0)
                        oBigEnough = oSize;
                }
                else if (oNotBigEnough == null || oCompare.Compare(oSize, oNotBigEnough) > 0)
                {
                    oNotBigEnough = oSize;
                }
            }
            if (oBigEnough != null)
                return oBigEnough;
            if (oNotBigEnough != null)
                return oNotBigEnough;
            return aChoices[0];
        }

        protected SurfaceOrientation getDisplayRotation()
        {
            return Activity.WindowManager.DefaultDisplay.Rotation;
        }

        protected bool isDisplayUpright()
        {
            SurfaceOrientation eRotation = getDisplayRotation();
            return eRotation == SurfaceOrientation.Rotation0 || eRotation == SurfaceOrientation.Rotation180;
        }

        /// <summary>
        /// Turns and scales the preview so the camera picture shows upright and fills the view.
        /// </summary>
        public void ConfigureTransform(int nViewWidth, int nViewHeight)
        {
            try
            {
                if (m_oTextureView == null || m_oPreviewSize == null || Activity == null)
                    return;
                SurfaceOrientation eRotation = getDisplayRotation();
                Matrix oMatrix = new Matrix();
                Android.Graphics.RectF oViewRect = new Android.Graphics.RectF(0, 0, nViewWidth, nViewHeight);
                Android.Graphics.RectF oBufferRect = new Android.Graphics.RectF(0, 0, m_oPreviewSize.Height, m_oPreviewSize.Width);
                float dCenterX = oViewRect.CenterX();
                float dCenterY = oViewRect.CenterY();
                if (eRotation == SurfaceOrientation.Rotation90 || eRotation == SurfaceOrientation.Rotation270)
                {
                    oBufferRect.Offset(dCenterX - oBufferRect.CenterX(), dCenterY - oBufferRect.CenterY());
                    oMatrix.SetRectToRect(oViewRect, oBufferRect, Matrix.ScaleToFit.Fill);
                    float dScale = Math.Max((float)nViewHeight / m_oPreviewSize.Height, (float)nViewWidth / m_oPreviewSize.Width);
                    oMatrix.PostScale(dScale, dScale, dCenterX, dCenterY);
                    oMatrix.PostRotate(90 * ((int)eRotation - 2), dCenterX, dCenterY);
                }
                else if (eRotation == SurfaceOrientation.Rotation180)
                {
                    oMatrix.PostRotate(180, dCenterX, dCenterY);
                }
                m_oTextureView.SetTransform(oMatrix);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.ConfigureTransform", oEx);
            }
        }

        /// <summary>
        /// Called when the camera is open: one session for the preview surface and the JPEG
        /// reader; CameraCaptureSessionCallback starts the repeating preview.
        /// </summary>
        public void CreateCameraPreviewSession()
        {
            try
            {
                SurfaceTexture oTexture = m_oTextureView.SurfaceTexture;
                oTexture.SetDefaultBufferSize(m_oPreviewSize.Width, m_oPreviewSize.Height);
                Surface oSurface = new Surface(oTexture);

                m_oPreviewRequestBuilder = m_oCameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
                m_oPreviewRequestBuilder.AddTarget(oSurface);

                List<Surface> aSurfaces = new List<Surface>();
                aSurfaces.Add(oSurface);
                aSurfaces.Add(m_oImageReader.Surface);
                m_oCameraDevice.CreateCaptureSession(aSurfaces, new CameraCaptureSessionCallback(this), null);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.CreateCameraPreviewSession", oEx);
            }
        }

        /// <summary>
        /// Shutter: starts the focus lock; CameraCaptureListener follows the states from here.
        /// </summary>
        protected void TakePicture()
        {
            try
            {
                if (m_oCaptureSession == null)
                    return;
                m_bIsCaptureCallbackComplete = false;
                m_bIsImageAvailableCallbackComplete = false;
                m_oPreviewRequestBuilder.Set(CaptureRequest.ControlAfTrigger, CONTROL_AF_TRIGGER_START);
                m_nState = STATE_WAITING_LOCK;
                m_oCaptureSession.Capture(m_oPreviewRequestBuilder.Build(), m_oCaptureCallback, m_oBackgroundHandler);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.TakePicture", oEx);
            }
        }

        /// <summary>
        /// Asks the camera to meter the exposure before the still picture.
        /// </summary>
        public void RunPrecaptureSequence()
        {
            try
            {
                m_oPreviewRequestBuilder.Set(CaptureRequest.ControlAePrecaptureTrigger, CONTROL_AE_PRECAPTURE_TRIGGER_START);
                m_nState = STATE_WAITING_PRECAPTURE;
                m_oCaptureSession.Capture(m_oPreviewRequestBuilder.Build(), m_oCaptureCallback, m_oBackgroundHandler);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.RunPrecaptureSequence", oEx);
            }
        }

        /// <summary>
        /// Takes the JPEG into the image reader, with the orientation of the display in its EXIF
        /// tag; ImageAvailableListener writes the file.
        /// </summary>
        public void CaptureStillPicture()
        {
            try
            {
                if (Activity == null || m_oCameraDevice == null)
                    return;
                CaptureRequest.Builder oBuilder = m_oCameraDevice.CreateCaptureRequest(CameraTemplate.StillCapture);
                oBuilder.AddTarget(m_oImageReader.Surface);
                oBuilder.Set(CaptureRequest.ControlAfMode, CONTROL_AF_MODE_CONTINUOUS_PICTURE);
                SetAutoFlash(oBuilder);
                int nDisplayDegrees = (int)getDisplayRotation() * 90;
                oBuilder.Set(CaptureRequest.JpegOrientation, (m_nSensorOrientation - nDisplayDegrees + 360) % 360);

                m_oCaptureSession.StopRepeating();
                m_oCaptureSession.Capture(oBuilder.Build(), new CameraCaptureStillPictureSessionCallback(this), null);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.CaptureStillPicture", oEx);
            }
        }

        /// <summary>
        /// Releases the focus lock and goes back to the preview.
        /// </summary>
        public void UnlockFocus()
        {
            try
            {
                m_oPreviewRequestBuilder.Set(CaptureRequest.ControlAfTrigger, CONTROL_AF_TRIGGER_CANCEL);
                SetAutoFlash(m_oPreviewRequestBuilder);
                m_oCaptureSession.Capture(m_oPreviewRequestBuilder.Build(), m_oCaptureCallback, m_oBackgroundHandler);
                m_nState = STATE_PREVIEW;
                m_oCaptureSession.SetRepeatingRequest(m_oPreviewRequest, m_oCaptureCallback, m_oBackgroundHandler);
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.UnlockFocus", oEx);
            }
        }

        public void SetAutoFlash(CaptureRequest.Builder oBuilder)
        {
            if (m_bFlashSupported)
                oBuilder.Set(CaptureRequest.ControlAeMode, CONTROL_AE_MODE_ON_AUTO_FLASH);
        }

        protected void CloseCamera()
        {
            try
            {
                m_oCameraOpenCloseLock.Acquire();
                if (m_oCaptureSession != null)
                {
                    m_oCaptureSession.Close();
                    m_oCaptureSession = null;
                }
                if (m_oCameraDevice != null)
                {
                    m_oCameraDevice.Close();
                    m_oCameraDevice = null;
                }
                if (m_oImageReader != null)
                {
                    m_oImageReader.Close();
                    m_oImageReader = null;
                }
            }
            catch (Exception oEx)
            {
                App.e("CameraFragmentEx.CloseCamera", oEx);
            }
            finally
            {
                m_oCameraOpenCloseLock.Release();
            }
        }

        protected void StartBackgroundThread()
        {
            m_oBackgroundThread = new HandlerThread("CameraBackground");
            m_oBackgroundThread.Start();
            m_oBackgroundHandler = new Handler(m_oBackgroundThread.Looper);
        }

        protected void StopBackgroundThread()
        {
            if (m_oBackgroundThread == null)
                return;
            m_oBackgroundThread.QuitSafely();
            m_oBackgroundThread.Join();
            m_oBackgroundThread = null;
            m_oBackgroundHandler = null;
        }

        #endregion

        #region Result

        public void ShowToast(string szText)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    PointManVS.ui.Toast.Show(szText);
                }
                catch (Exception oEx)
                {
                    App.e("CameraFragmentEx.ShowToast", oEx);
                }
            });
        }

        /// <summary>
        /// The photo is in the file: the compass heading (NaN without a compass reading) and the
        /// last GPS point (null without one) go to the callback, on the main thread.
        /// </summary>
        public void OnPhotoTaken()
        {
            double dCompass = (m_oCompassView != null && m_bCompassOn) ? m_oCompassView.getCompassDirection() : double.NaN;
            GeoPointPedigree oLocation = (m_oGpsView != null) ? m_oGpsView.getLastLocation() : null;
            Complete(true, dCompass, oLocation);
        }

        protected void OnCancel()
        {
            Complete(false, double.NaN, null);
        }

        /// <summary>
        /// Calls the callback once; a late capture after a cancel reports nothing.
        /// </summary>
        protected void Complete(bool bOK, double dCompass, GeoPointPedigree oLocation)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    CameraFragmentEx_OnComplete fn = m_fnOnComplete;
                    m_fnOnComplete = null;
                    if (fn != null)
                        fn(bOK, dCompass, oLocation);
                }
                catch (Exception oEx)
                {
                    App.e("CameraFragmentEx.Complete", oEx);
                }
            });
        }

        private int dip2px(float dip)
        {
            return (int)(dip * Resources.DisplayMetrics.Density);
        }

        #endregion
    }
}
