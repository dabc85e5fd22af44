/*
 * Bridges TextureView and Camera2 callbacks into one CameraFragmentEx, whose fields hold all the
 * shared state. The chain runs in order: an available texture opens the camera, the opened device
 * builds a preview session, and the configured session starts a repeating preview request. The
 * capture results of that request drive a focus and exposure state machine until a still picture
 * is requested. The still image is written to a file on the background handler, then rotated
 * according to EXIF or downscaled. The capture-completed callback and the image saver each set
 * their own flag; whichever finishes second calls UnlockFocus and OnPhotoTaken.
 */
using System;

namespace PointManVS.Droid.ui
{
    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/TextureView/
    /// </summary>
    public class SurfaceTextureExListener : Java.Lang.Object, Android.Views.TextureView.ISurfaceTextureListener
    {
        private readonly CameraFragmentEx m_oThis = null;

        public SurfaceTextureExListener(CameraFragmentEx oThis)
        {
            m_oThis = oThis;
        }

        /// <summary>
        /// The camera is opened only once a texture exists, sized to that texture.
        /// </summary>
        public void OnSurfaceTextureAvailable(Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            m_oThis?.OpenCamera(width, height);
        }

        public bool OnSurfaceTextureDestroyed(Android.Graphics.SurfaceTexture surface)
        {
            // Returning true tells the framework it may release the SurfaceTexture after this
            // call.
            return true;
        }

        public void OnSurfaceTextureSizeChanged(Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            // The preview transform is recomputed whenever the texture size changes.
            m_oThis?.ConfigureTransform(width, height);
        }

        public void OnSurfaceTextureUpdated(Android.Graphics.SurfaceTexture surface)
        {
        }
    }

    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
    /// </summary>
    public class CameraCaptureListener : Android.Hardware.Camera2.CameraCaptureSession.CaptureCallback
    {
        private readonly CameraFragmentEx m_oThis = null;

        public CameraCaptureListener(CameraFragmentEx oThis)
        {
            m_oThis = oThis;
        }

        public override void OnCaptureCompleted(Android.Hardware.Camera2.CameraCaptureSession session, Android.Hardware.Camera2.CaptureRequest request, Android.Hardware.Camera2.TotalCaptureResult result)
        {
            Process(result);
        }


        /// <summary>
        /// Partial results feed the same state machine, so the state can advance before the full
        /// result arrives.
        /// </summary>
        public override void OnCaptureProgressed(Android.Hardware.Camera2.CameraCaptureSession session, Android.Hardware.Camera2.CaptureRequest request, Android.Hardware.Camera2.CaptureResult partialResult)
        {
            Process(partialResult);
        }

        /// <summary>
        /// Advances m_nState on each result. WAITING_LOCK captures at once if autofocus reports
        /// nothing. When autofocus is locked or passively focused, it captures if exposure has
        /// converged or is unreported, and otherwise starts precapture. WAITING_PRECAPTURE moves on
        /// once exposure reports precapture or flash-required. WAITING_NON_PRECAPTURE captures once
        /// exposure leaves precapture. Any other autofocus value leaves the state unchanged until
        /// the next result.
        /// </summary>
        private void Process(Android.Hardware.Camera2.CaptureResult result)
        {
            try
            {
                // States with no case, including STATE_PICTURE_TAKEN, are ignored. Setting that
                // state before CaptureStillPicture therefore keeps later results from triggering a
                // second capture.
                switch (m_oThis.m_nState)
                {
                    case CameraFragmentEx.STATE_WAITING_LOCK:
                        Java.Lang.Integer afState = (Java.Lang.Integer)result.Get(Android.Hardware.Camera2.CaptureResult.ControlAfState);
                        if (afState == null)
                        {
                            m_oThis.m_nState = CameraFragmentEx.STATE_PICTURE_TAKEN;
                            m_oThis.CaptureStillPicture();
                        }
                        else if ((CameraFragmentEx.CONTROL_AF_STATE_FOCUSED_LOCKED == afState.IntValue()) || (CameraFragmentEx.CONTROL_AF_STATE_NOT_FOCUSED_LOCKED == afState.IntValue()) || (CameraFragmentEx.CONTROL_AF_STATE_PASSIVE_FOCUSED == afState.IntValue()))
                        {
                            // CONTROL_AE_STATE can be null on some devices
                            Java.Lang.Integer aeState = (Java.Lang.Integer)result.Get(Android.Hardware.Camera2.CaptureResult.ControlAeState);
                            if ((aeState == null) || (aeState.IntValue() == CameraFragmentEx.CONTROL_AE_STATE_CONVERGED))
                            {
                                m_oThis.m_nState = CameraFragmentEx.STATE_PICTURE_TAKEN;
                                m_oThis.CaptureStillPicture();
                            }
                            else
                            {
                                // m_nState is not changed here, so later results are checked again
                                // under WAITING_LOCK.
                                m_oThis.RunPrecaptureSequence();
                            }
                        }
                        break;
                    case CameraFragmentEx.STATE_WAITING_PRECAPTURE:
                        // CONTROL_AE_STATE can be null on some devices
                        Java.Lang.Integer aeStateX = (Java.Lang.Integer)result.Get(Android.Hardware.Camera2.CaptureResult.ControlAeState);
                        // Null also advances the state, so devices that never report exposure
                        // don't stall in this state.
                        if ((aeStateX == null) || (aeStateX.IntValue() == CameraFragmentEx.CONTROL_AE_STATE_PRECAPTURE) || (aeStateX.IntValue() == CameraFragmentEx.CONTROL_AE_STATE_FLASH_REQUIRED))
                        {
                            m_oThis.m_nState = CameraFragmentEx.STATE_WAITING_NON_PRECAPTURE;
                        }
                        break;
                    case CameraFragmentEx.STATE_WAITING_NON_PRECAPTURE:
                        // CONTROL_AE_STATE can be null on some devices
                        Java.Lang.Integer aeStateXX = (Java.Lang.Integer)result.Get(Android.Hardware.Camera2.CaptureResult.ControlAeState);
                        if ((aeStateXX == null) || (aeStateXX.IntValue() != CameraFragmentEx.CONTROL_AE_STATE_PRECAPTURE))
                        {
                            m_oThis.m_nState = CameraFragmentEx.STATE_PICTURE_TAKEN;
                            m_oThis.CaptureStillPicture();
                        }
                        break;
                }
            }
            catch (Exception oEx)
            {
                App.e("CameraCaptureListener.Process", oEx);
            }
        }
    }

    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
    /// </summary>
    public class CameraCaptureSessionCallback : Android.Hardware.Camera2.CameraCaptureSession.StateCallback
    {
        private readonly CameraFragmentEx m_oThis = null;

        public CameraCaptureSessionCallback(CameraFragmentEx oThis)
        {
            m_oThis = oThis;
        }

        public override void OnConfigureFailed(Android.Hardware.Camera2.CameraCaptureSession session)
        {
            m_oThis?.ShowToast("Failed");
        }

        /// <summary>
        /// Stores the session, sets continuous-picture autofocus and auto flash on the preview
        /// builder, then starts the repeating preview.
        /// </summary>
        public override void OnConfigured(Android.Hardware.Camera2.CameraCaptureSession oSession)
        {
            try 
            {
                // The device is null once a disconnect or error has closed it, and a session
                // finishing after that is not used.
                if (null == m_oThis.m_oCameraDevice)
                {
                    return;
                }

                // When the session is ready, we start displaying the preview.
                m_oThis.m_oCaptureSession = oSession;

                // Auto focus should be continuous for camera preview.
                m_oThis.m_oPreviewRequestBuilder.Set(Android.Hardware.Camera2.CaptureRequest.ControlAfMode, CameraFragmentEx.CONTROL_AF_MODE_CONTINUOUS_PICTURE);

                // Flash is automatically enabled when necessary.
                m_oThis.SetAutoFlash(m_oThis.m_oPreviewRequestBuilder);

                // Finally, we start displaying the camera preview.
                m_oThis.m_oPreviewRequest = m_oThis.m_oPreviewRequestBuilder.Build();
                // The repeating request keeps the preview running. Its results go to
                // m_oCaptureCallback on the background handler, which is where Process runs.
                m_oThis.m_oCaptureSession.SetRepeatingRequest(m_oThis.m_oPreviewRequest, m_oThis.m_oCaptureCallback, m_oThis.m_oBackgroundHandler);
            }
            catch (Exception oEx)
            {
                App.e("CameraCaptureSessionCallback.OnConfigured", oEx);
            }
        }
    }

    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
    /// </summary>
    public class CameraCaptureStillPictureSessionCallback : Android.Hardware.Camera2.CameraCaptureSession.CaptureCallback
    {
        private readonly CameraFragmentEx m_oThis = null;

        public CameraCaptureStillPictureSessionCallback(CameraFragmentEx oThis)
        {
            m_oThis = oThis;
        }

        /// <summary>
        /// One half of a two-flag handshake with ImageSaver.Run. This side marks the capture as
        /// done, and it finishes the photo only if the image file is already saved. If the file is
        /// not yet saved, the saver finishes the photo instead.
        /// </summary>
        public override void OnCaptureCompleted(Android.Hardware.Camera2.CameraCaptureSession session, Android.Hardware.Camera2.CaptureRequest request, Android.Hardware.Camera2.TotalCaptureResult result)
        {
            m_oThis.m_bIsCaptureCallbackComplete = true;
            if (m_oThis.m_bIsImageAvailableCallbackComplete)
            {
                m_oThis?.UnlockFocus();
                m_oThis?.OnPhotoTaken();
            }
        }
    }

    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
    /// </summary>
    public class CameraStateListener : Android.Hardware.Camera2.CameraDevice.StateCallback
    {
        private readonly CameraFragmentEx m_oThis = null;

        public CameraStateListener(CameraFragmentEx oThis)
        {
            m_oThis = oThis;
        }

        public override void OnOpened(Android.Hardware.Camera2.CameraDevice oCameraDevice)
        {
            try
            {
                // The lock is released first, then the device is stored and the preview session is
                // built from it.
                m_oThis.m_oCameraOpenCloseLock.Release();
                m_oThis.m_oCameraDevice = oCameraDevice;
                m_oThis.CreateCameraPreviewSession();
            }
            catch (Exception oEx)
            {
                App.e("CameraStateListener.OnOpened", oEx);
            }
        }

        public override void OnDisconnected(Android.Hardware.Camera2.CameraDevice oCameraDevice)
        {
            try
            {
                m_oThis.m_oCameraOpenCloseLock.Release();
                oCameraDevice.Close();
                // Clearing the reference makes a session that is configured later return early.
                m_oThis.m_oCameraDevice = null;
            }
            catch (Exception oEx)
            {
                App.e("CameraStateListener.OnDisconnected", oEx);
            }
        }

        /// <summary>
        /// Releases the lock, closes the device and clears it, then finishes the host activity if
        /// there is one.
        /// </summary>
        public override void OnError(Android.Hardware.Camera2.CameraDevice oCameraDevice, Android.Hardware.Camera2.CameraError error)
        {
            try
            {
                m_oThis.m_oCameraOpenCloseLock.Release();
                oCameraDevice.Close();
                m_oThis.m_oCameraDevice = null;

                if (null == m_oThis)
                {
                    return;
                }

                Android.App.Activity oAct = m_oThis.Activity;
                if (null != oAct)
                {
                    oAct.Finish();
                }
            }
            catch (Exception oEx)
            {
                App.e("CameraStateListener.OnDisconnected", oEx);
            }
        }
    }

    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
    /// </summary>
    public class ImageAvailableListener : Java.Lang.Object, Android.Media.ImageReader.IOnImageAvailableListener
    {
        /// <summary>
        /// http://developer.android.com/intl/ko/reference/android/media/ExifInterface.html
        /// </summary>
        public static int ORIENTATION_NORMAL = 1;

        /// <summary>
        /// http://developer.android.com/intl/ko/reference/android/media/ExifInterface.html
        /// </summary>
        public static int ORIENTATION_ROTATE_180 = 3;

        /// <summary>
        /// http://developer.android.com/intl/ko/reference/android/media/ExifInterface.html
        /// </summary>
        public static int ORIENTATION_ROTATE_270 = 8;

        /// <summary>
        /// http://developer.android.com/intl/ko/reference/android/media/ExifInterface.html
        /// </summary>
        public static int ORIENTATION_ROTATE_90 = 6;

        /// <summary>
        /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
        /// </summary>
        private class ImageSaver : Java.Lang.Object, Java.Lang.IRunnable
        {
            private readonly Java.IO.File m_oFile;
            private readonly Android.Media.Image m_oImage;
            private CameraFragmentEx m_oThis = null;

            public ImageSaver(Android.Media.Image oImage, Java.IO.File oFile, CameraFragmentEx oThis)
            {
                m_oImage = oImage;
                m_oFile = oFile;
                m_oThis = oThis;
            }
         
            /// <summary>
            /// First writes the bytes of plane 0 to the file unchanged. If the EXIF orientation
            /// asks for 90, 180 or 270 degrees, it decodes, rotates and rewrites the file.
            /// Otherwise it decodes and rewrites the file at a reduced size. Both rewrites are JPEG
            /// at quality 95 over the same path.
            /// </summary>
            public void Run()
            {
                try
                {
                    Java.Nio.ByteBuffer oBuffer = m_oImage.GetPlanes()[0].Buffer;
                    // The buffer's remaining bytes are copied into a managed array so they can be
                    // written through the stream.
                    byte[] aBytes = new byte[oBuffer.Remaining()];
                    oBuffer.Get(aBytes);
                    using (Java.IO.FileOutputStream oOutputStream = new Java.IO.FileOutputStream(m_oFile))
                    {
                        try
                        {
                            oOutputStream.Write(aBytes);
                        }
                        catch (Java.IO.IOException oEx)
                        {
                            App.e("ImageAvailableListener.Run", oEx);
                        }
                        finally
                        {
                            // Closing the image in finally frees the reader's slot even when the
                            // write fails.
                            m_oImage.Close();
                        }
                    }

                    // rotate onsave
                    bool bRotated = false;
                    try
                    {
                        Android.Media.ExifInterface oExif = new Android.Media.ExifInterface(m_oFile.AbsolutePath);
                        
                        int nRotate = 0;
                        // -1 means the tag is missing. Normal orientation, or any value other than
                        // 6, 3 or 8, leaves nRotate at 0, and the image goes to the resize path
                        // below.
                        int nOrientation = oExif.GetAttributeInt(Android.Media.ExifInterface.TagOrientation, -1);
                        if (-1 != nOrientation)
                        {
                            if (ORIENTATION_ROTATE_90 == nOrientation) nRotate = 90;
                            else if (ORIENTATION_ROTATE_180 == nOrientation) nRotate = 180;
                            else if (ORIENTATION_ROTATE_270 == nOrientation) nRotate = 270;

                            if (nRotate > 0)
                            {
                                // Rotate
                                int MAXSIZE = 1200000;

                                // calculate size
                                Android.Graphics.BitmapFactory.Options oOpt1 = new Android.Graphics.BitmapFactory.Options();
                                oOpt1.InJustDecodeBounds = true;
                                Android.Graphics.BitmapFactory.DecodeFile(m_oFile.AbsolutePath, oOpt1);

                                int nSampleSize = 1;
                                // The bound here is 1,200,000 pixels. For 4032x3024 (12,192,768
                                // pixels): n=3 gives 1,354,752, which is still too large, and n=4
                                // gives 762,048, so the loop stops at 4.
                                while ((oOpt1.OutWidth * oOpt1.OutHeight * (1.0 / Java.Lang.Math.Pow(nSampleSize, 2.0))) > MAXSIZE)
                                {
                                    nSampleSize += 1;
                                }
                                
                                Android.Graphics.Bitmap oSrc = null;
                                if (1 < nSampleSize)
                                {
                                    nSampleSize -= 1;
                                    Android.Graphics.BitmapFactory.Options oOpt2 = new Android.Graphics.BitmapFactory.Options();
                                    oOpt2.InSampleSize = nSampleSize;
                                    oSrc = Android.Graphics.BitmapFactory.DecodeFile(m_oFile.AbsolutePath, oOpt2);
                                }
                                else
                                {
                                    oSrc = Android.Graphics.BitmapFactory.DecodeFile(m_oFile.AbsolutePath);
                                }
                                 
                                App.e("debug", "before: " + m_oFile.Length().ToString() + "  " + oSrc.Width.ToString() + "x" + oSrc.Height.ToString());
                                Android.Graphics.Matrix oMatrix = new Android.Graphics.Matrix();
                                oMatrix.PostRotate(nRotate);
                                // The rotation matrix with filtering on produces a new bitmap. For
                                // 90 and 270 degrees its width and height are swapped.
                                oSrc = Android.Graphics.Bitmap.CreateBitmap(oSrc, 0, 0, oSrc.Width, oSrc.Height, oMatrix, true);

                                using (System.IO.FileStream oStream = new System.IO.FileStream(m_oFile.AbsolutePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                                {
                                    oSrc.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, oStream);
                                }

                                bRotated = true;
                                App.e("debug", "after: " + m_oFile.Length().ToString() + "  " + oSrc.Width.ToString() + "x" + oSrc.Height.ToString());
                                App.e("debug", "rotate: " + nRotate.ToString());
                            }
                        }
                    }
                    catch (Exception oEx)
                    {
                        App.e("PhotoActivity.onSave.Exif", oEx);
                    }

                    // Runs when no rotation was needed or the rotation path threw. Either way the
                    // saved file is re-encoded using the same sample-size rule.
                    if (false == bRotated)
                    {
                        try
                        {
                            int MAXSIZE = 1200000;

                            // calculate size
                            Android.Graphics.BitmapFactory.Options oOpt1 = new Android.Graphics.BitmapFactory.Options();
                            oOpt1.InJustDecodeBounds = true;
                            Android.Graphics.BitmapFactory.DecodeFile(m_oFile.AbsolutePath, oOpt1);

                            int nSampleSize = 1;
                            while ((oOpt1.OutWidth * oOpt1.OutHeight * (1.0 / Java.Lang.Math.Pow(nSampleSize, 2.0))) > MAXSIZE)
                            {
                                nSampleSize += 1;
                            }

                            Android.Graphics.Bitmap src = null;
                            if (1 < nSampleSize)
                            {
                                nSampleSize -= 1;
                                Android.Graphics.BitmapFactory.Options oOpt2 = new Android.Graphics.BitmapFactory.Options();
                                oOpt2.InSampleSize = nSampleSize;
                                src = Android.Graphics.BitmapFactory.DecodeFile(m_oFile.AbsolutePath, oOpt2);
                            }
                            else
                            {
                                src = Android.Graphics.BitmapFactory.DecodeFile(m_oFile.AbsolutePath);
                            }

                            using (System.IO.FileStream stream = new System.IO.FileStream(
                                m_oFile.AbsolutePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                            {
                                src.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, stream);
                            }
                            App.e("debug", "after: " + m_oFile.Length().ToString() + "  " + src.Width.ToString() + "x" + src.Height.ToString());
                        }
                        catch (Exception oEx)
                        {
                            App.e("PhotoActivity.onSave.Resize", oEx);
                        }
                    }
                    
                }
                catch (Exception oEx)
                {
                    App.e("ImageAvailableListener.Run", oEx);
                }
                finally
                {
                    // The flag is set in finally, so a failed save still completes the handshake
                    // with the capture callback.
                    m_oThis.m_bIsImageAvailableCallbackComplete = true;
                    if (m_oThis.m_bIsCaptureCallbackComplete)
                    {
                        m_oThis?.UnlockFocus();
                        m_oThis?.OnPhotoTaken();
                    }
                }
            }
        }

        private readonly Java.IO.File m_oFile = null;
        private readonly CameraFragmentEx m_oThis = null;

        public ImageAvailableListener(CameraFragmentEx oThis, Java.IO.File oFile)
        {
            m_oThis = oThis;
            m_oFile = oFile;
           
        }

        public void OnImageAvailable(Android.Media.ImageReader oReader)
        {
            try {
                // Each available image is handed straight to an ImageSaver queued on
                // m_oBackgroundHandler. All saves go to the same m_oFile.
                m_oThis.m_oBackgroundHandler.Post(new ImageSaver(oReader.AcquireNextImage(), m_oFile, m_oThis));
            }
            catch (Exception oEx)
            {
                App.e("ImageAvailableListener.OnImageAvailable", oEx);
            }
        }
    }

    /// <summary>
    /// https://developer.xamarin.com/samples/monodroid/UICatalog/Camera2/
    /// </summary>
    public class CompareSizesByArea : Java.Lang.Object, Java.Util.IComparator
    {
        /// <summary>
        /// Orders sizes by pixel area. The subtraction is done in long and Signum reduces it to -1,
        /// 0 or 1, so the difference never has to fit in the int return value. For example,
        /// 1920x1080 (2,073,600) against 1280x720 (921,600) returns 1.
        /// </summary>
        public int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs)
        {
            // We cast here to ensure the multiplications won't overflow
            Android.Util.Size oLhs = (Android.Util.Size)lhs;
            Android.Util.Size oRhs = (Android.Util.Size)rhs;
            return Java.Lang.Long.Signum((long)oLhs.Width * oLhs.Height - (long)oRhs.Width * oRhs.Height);
        }
    }

}
