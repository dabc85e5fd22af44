/*
 * Starts photo capture by adding a CameraFragmentEx over the main activity's content area and
 * passes its result back to the caller. Both public entry points store the target file, a form
 * flag with final width and height (zero for plain photos) and the callback in fields, then the
 * shared TakePhoto builds the fragment from those fields. When the fragment reports through
 * onComplete, the fragment is removed and the stored callback receives the OK flag, compass
 * heading and location. Only one fragment and one callback are held, so starting a second capture
 * before the first completes replaces them.
 */
using System;
using System.Collections.Generic;

namespace PointManVS.Droid.ui
{
    public class PhotoPage
    {
        public delegate void PhotoPage_OnComplete(bool bOK, double dCompass, model.GeoPointPedigree oLocation);

        protected string m_szFile;
        protected bool m_bForm;
        protected PhotoPage_OnComplete OnPhotoPageComplete;
        protected float m_dFinalWidth;
        protected float m_dFinalHeight;
        protected CameraFragmentEx m_oCameraView;

        public PhotoPage()
        {
        }

        public void TakePhoto(string szFile, PhotoPage_OnComplete onPhotoPageComplete)
        {
            try {
                m_bForm = false;
                m_szFile = szFile;
                m_dFinalWidth = 0;
                m_dFinalHeight = 0;
                OnPhotoPageComplete = onPhotoPageComplete;

                TakePhoto();
            }
            catch(Exception oEx) {
                App.e("PhotoPage.TakePhoto", oEx);
            }
        }

        public void TakeFormPhoto(string szFile, float dWidth, float dHeight, PhotoPage_OnComplete onPhotoPageComplete)
        {
            try {
                m_bForm = true;
                m_szFile = szFile;
                m_dFinalWidth = dWidth;
                m_dFinalHeight = dHeight;
                OnPhotoPageComplete = onPhotoPageComplete;

                TakePhoto();
            }
            catch (Exception oEx) {
                App.e("PhotoPage.TakePhoto", oEx);
            }
        }

        protected void TakePhoto()
        {
            try {
                m_oCameraView = CameraFragmentEx.NewInstance();
                m_oCameraView.OnInit(m_szFile, m_bForm, m_dFinalWidth, m_dFinalHeight, new CameraFragmentEx.CameraFragmentEx_OnComplete(onComplete));

                MainActivity.get().FragmentManager.BeginTransaction().Add(Android.Resource.Id.Content, m_oCameraView, "pointman.take_photo_frag").Commit();
            }
            catch (Exception oEx) {
                App.e("PhotoPage.TakePhoto", oEx);
            }
        }

        public void onComplete(bool bOK, double dCompass, model.GeoPointPedigree oLocation)
        {
            try {
                MainActivity.get().FragmentManager.BeginTransaction().Remove(m_oCameraView).Commit();
                OnPhotoPageComplete(bOK, dCompass, oLocation);
            }
            catch (Exception oEx) {
                App.e("PhotoPage.TakePhoto", oEx);
            }
        }
    }
}
