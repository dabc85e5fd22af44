/*
 * Runs a file-open dialog that is drawn by page script and driven from native code. BrowseFile
 * stores the filters and the two delegates and resets the current directory to the external
 * storage root. It then sends the script a JSON list of entries: the parent entry, then folders,
 * then files. OnSelect either moves the current directory and resends the list, or ends the dialog
 * with the chosen file. OnCancel ends it without a file. BrowseFile must run before OnSelect,
 * OnCancel or buildFileList, because those use the directory and delegates it sets. A separate
 * static helper centre-crops an image to an aspect ratio and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using PointManVS.json;

namespace PointManVS.Droid.ui
{
    public class FilePage
    {
        /// <summary>
        /// Called with true, the stripped file name and its absolute path when a file is picked,
        /// and with false and two empty strings on cancel.
        /// </summary>
        public delegate void FilePage_OnComplete(bool bOK, string szFileName, string szFile);
        /// <summary>
        /// Receives a complete script statement to run in the dialog's page.
        /// </summary>
        public delegate void FilePage_EvaluateJavaScriptAsync(string sz);

        protected string m_szDestFile     = null;
        protected FilePage_OnComplete OnFilePageComplete = null;
        protected FilePage_EvaluateJavaScriptAsync EvaluateJavaScriptAsync = null;

        /// <summary>
        /// Current directory. It starts at the external storage root and is moved only by OnSelect.
        /// buildFileList, hasParentDir and getJailWorkingDir all read it.
        /// </summary>
        protected Java.IO.File m_oWorkingDir    = null;
        /// <summary>
        /// Suffixes tested against lower-cased file names; null turns extension filtering off.
        /// </summary>
        protected string[] m_aFileFilters       = null;
        protected bool m_bSortByFileDate        = false;
                
        /// <summary>
        /// Name of the synthetic "go up" entry. It is also stripped out of every name that OnSelect
        /// receives.
        /// </summary>
        private const string PARENT_DIR = "..";
        
        public FilePage()
        {

        }        

        public void BrowseFile(string[] aFileFilters, FilePage_OnComplete onFilePageComplete, FilePage_EvaluateJavaScriptAsync onEvaluateJavaScriptAsync)
        {
            try
            {
                m_aFileFilters = aFileFilters;
                OnFilePageComplete = onFilePageComplete;
                EvaluateJavaScriptAsync = onEvaluateJavaScriptAsync;

                // Every browse restarts at the storage root, whatever directory an earlier dialog
                // ended in.
                m_oWorkingDir = Android.OS.Environment.ExternalStorageDirectory;

                JSONArray oFiles = buildFileList();
                // The script is given the path relative to the storage root, so at the start the
                // directory argument is always "/".
                string szDir = JSONTokener.quoteStr(getJailWorkingDir());
                string szCmd = "QuataToAPI.OpenFileDlg.show(" + szDir + ", " + oFiles.ToString() + ");";
                EvaluateJavaScriptAsync(szCmd);
            }
            catch (Exception e)
            {
                App.e("FilePage.BrowseFile", e);
            }
        }

        public void OnSelect(string szFile, bool bDir)
        {
            try
            {
                if (bDir)
                {
                    // The ".." entry is listed only when hasParentDir is true. Checking again here
                    // keeps a stray ".." from climbing above the storage root.
                    if (FilePage.PARENT_DIR.Equals(szFile))
                    {
                        if (false == hasParentDir())
                        {
                            return;
                        }
                        m_oWorkingDir = m_oWorkingDir.ParentFile;
                    }
                    else
                    {
                        // Stripping separators and ".." limits the name to a direct child of the
                        // current directory. For example, "../x" becomes "x" and "a..b" becomes
                        // "ab".
                        szFile = szFile.Replace("/", "");
                        szFile = szFile.Replace("\\", "");
                        szFile = szFile.Replace(PARENT_DIR, "");
                        m_oWorkingDir = new Java.IO.File(m_oWorkingDir, szFile);
                    }
                    JSONArray oFiles = buildFileList();
                    string szDir = JSONTokener.quoteStr(getJailWorkingDir());
                    // onChangeDir is sent instead of show, so the dialog already on screen is
                    // refilled rather than opened again.
                    string szCmd = "QuataToAPI.OpenFileDlg.onChangeDir(" + szDir + ", " + oFiles.ToString() + ");";
                    EvaluateJavaScriptAsync(szCmd);
                }
                else
                {
                    szFile = szFile.Replace("/", "");
                    szFile = szFile.Replace("\\", "");
                    szFile = szFile.Replace(PARENT_DIR, "");
                    App.e("FilePage", "OnSelect " + szFile);
                    Java.IO.File oFile = new Java.IO.File(m_oWorkingDir, szFile);

                    // The completion delegate is run on the Xamarin.Forms main thread, whatever
                    // thread OnSelect was called on.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnFilePageComplete(true, szFile, oFile.AbsolutePath);
                    });
                }
            }
            catch (Exception e)
            {
                App.e("FilePage.OnSelect", e);
            }
        }
        
        public void OnCancel()
        {
            try
            {
                App.e("FilePage", "OnCancel");

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    OnFilePageComplete(false, "", "");
                });
            }
            catch (Exception e)
            {
                App.e("FilePage.OnCancel", e);
            }
        }

        /// <summary>
        /// Returns false at the filesystem top, at the storage root, or when an exception is
        /// thrown. The root test is an exact comparison of absolute path strings.
        /// </summary>
        public bool hasParentDir()
        {
            try
            {
                if (m_oWorkingDir.ParentFile == null)
                {
                    return false;
                }

                string szExternalDir = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
                string szDir = m_oWorkingDir.AbsolutePath;
                if (szExternalDir.Equals(szDir))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                App.e("DlgFile.hasParentDir", e);
            }
            return false;
        }

        /// <summary>
        /// Ids run f1, f2, … across all three groups. For example, with a parent, two folders and
        /// one file: f1 is "..", f2 and f3 are the folders, and f4 is the file. is_folder is the
        /// string "true" or "false", not a boolean. If an exception is thrown, the entries built so
        /// far are returned.
        /// </summary>
        protected JSONArray buildFileList()
        {
            // create file objects
            int nFileID = 1;
            JSONArray oJSONArray = new JSONArray();

            try
            {
                if (hasParentDir())
                {
                    JSONObject oJSON = new JSONObject();
                    oJSON.Put("id", "f" + nFileID.ToString());
                    oJSON.Put("name", FilePage.PARENT_DIR);
                    oJSON.Put("is_folder", "true");
                    oJSONArray.Add(oJSON);
                    nFileID += 1;
                }

                FilePage_DirFilter oDirFilter = new FilePage_DirFilter();
                FilePage_FileFilter oFileFilter = new FilePage_FileFilter();
                oFileFilter.m_aFileFilters = m_aFileFilters;

                // The filter chooses which names are listed. The sort uses the current culture and
                // ignores case, so "b.txt" and "B.txt" end up next to each other.
                string[] aDirs = m_oWorkingDir.List(oDirFilter);
                System.Array.Sort(aDirs, delegate(string sz1, string sz2) 
                {
                    return System.StringComparer.CurrentCultureIgnoreCase.Compare(sz1, sz2);
                });
                foreach (string szDir in aDirs)
                {
                    JSONObject oJSON = new JSONObject();
                    oJSON.Put("id", "f" + nFileID.ToString());
                    oJSON.Put("name", szDir);
                    oJSON.Put("is_folder", "true");
                    oJSONArray.Add(oJSON);
                    nFileID += 1;
                }

                string[] aFiles = m_oWorkingDir.List(oFileFilter);
                System.Array.Sort(aFiles, delegate(string sz1, string sz2)
                {
                    return System.StringComparer.CurrentCultureIgnoreCase.Compare(sz1, sz2);
                });
                foreach (string szFile in aFiles)
                {
                    JSONObject oJSON = new JSONObject();
                    oJSON.Put("id", "f" + nFileID.ToString());
                    oJSON.Put("name", szFile);
                    oJSON.Put("is_folder", "false");
                    oJSONArray.Add(oJSON);
                    nFileID += 1;
                }
            }
            catch (Exception e)
            {
                App.e("DlgFile.buildFileList", e);
            }

            return oJSONArray;
        }

        /// <summary>
        /// Accepts only readable, non-hidden directories.
        /// </summary>
        public class FilePage_DirFilter : Java.Lang.Object, Java.IO.IFilenameFilter
        {
            public bool Accept(Java.IO.File oDir, string szFileName)
            {
                Java.IO.File file = new Java.IO.File(oDir, szFileName);
                if (!file.IsDirectory)
                {
                    return false;
                }

                if (false == file.CanRead())
                {
                    return false;
                }

                if (file.IsHidden)
                {
                    return false;
                }
                
                return true;
            }
        }

        /// <summary>
        /// Accepts readable, non-hidden entries that are not directories. When filters are set, the
        /// name must also end with one of them.
        /// </summary>
        public class FilePage_FileFilter : Java.Lang.Object, Java.IO.IFilenameFilter
        {
            /// <summary>
            /// A fixed culture makes lower-casing independent of the device locale.
            /// </summary>
            protected static System.Globalization.CultureInfo m_oEnUS = new System.Globalization.CultureInfo("en-US");

            public string[] m_aFileFilters = null;

           
            public bool Accept(Java.IO.File oDir, string szFileName)
            {
                Java.IO.File file = new Java.IO.File(oDir, szFileName);

                // directory is not file
                if (file.IsDirectory)
                {
                    return false;
                }

                if (false == file.CanRead())
                {
                    return false;
                }

                if (file.IsHidden)
                {
                    return false;
                }

                if (m_aFileFilters != null)
                {
                    bool bOK = false;
                    // Only the file name is lower-cased, never the filters, so filters must be
                    // lower case. For example, ".jpg" matches "PHOTO.JPG", but ".JPG" matches
                    // nothing.
                    szFileName = szFileName.ToLower(m_oEnUS);
                    for (int i=0; i<m_aFileFilters.Length; i++)
                    {
                        string szExt = m_aFileFilters[i];
                        // This is a plain suffix test, so a filter without a dot, such as "jpg",
                        // also accepts "notjpg".
                        if (szFileName.EndsWith(szExt))
                        {
                            bOK = true;
                            break;
                        }
                    }
                    if (false == bOK)
                    {
                        return false;
                    }
                }
                
                return true;
            }
        }

        /// <summary>
        /// Gives the current directory with the storage root prefix removed. With root
        /// /storage/emulated/0 and directory /storage/emulated/0/DCIM, the result is "/DCIM". The
        /// root itself gives "/". A directory outside the root is returned whole, and an exception
        /// also yields "/".
        /// </summary>
        public string getJailWorkingDir()
        {
            string szWorkingDir = "/";

            try
            {
                string szExternalDir = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
                string szDir = m_oWorkingDir.AbsolutePath;
                if (szExternalDir.Equals(szDir))
                {
                    return szWorkingDir;
                }
                if (szDir.StartsWith(szExternalDir))
                {
                    szWorkingDir = szDir.Substring(szExternalDir.Length);
                    return szWorkingDir;
                }
                return szDir;
            }
            catch (Exception e)
            {
                App.e("DlgFile.getJailWorkingDir", e);
            }

            return szWorkingDir;
        }


        /// <summary>
        /// Cuts the largest centred region with aspect dWidth:dHeight out of the input image. It
        /// writes the result as lossless PNG when the output name ends in ".png", otherwise as JPEG
        /// at quality 95. Exceptions are caught, so the output file may be missing or partly
        /// written.
        /// </summary>
        public static void CropCopyImageFile(string szInFile, string szOutFile, double dWidth, double dHeight)
        {
            try
            {
                int MAXSIZE = 4000000;

                // calculate size
                Android.Graphics.BitmapFactory.Options oOpt1 = new Android.Graphics.BitmapFactory.Options();
                // A bounds-only decode fills OutWidth and OutHeight without allocating any pixels.
                oOpt1.InJustDecodeBounds = true;
                Android.Graphics.BitmapFactory.DecodeFile(szInFile, oOpt1);

                int nSampleSize = 1;
                // Finds the smallest n for which the pixel count divided by n² is within MAXSIZE.
                // For 4000x3000 (12,000,000 pixels): n=1 gives 12M, and n=2 gives 3M, so the loop
                // stops at 2.
                while ((oOpt1.OutWidth * oOpt1.OutHeight * (1.0 / System.Math.Pow(nSampleSize, 2.0))) > MAXSIZE)
                {
                    nSampleSize += 1;
                }

                Android.Graphics.Bitmap oSrc = null;
                if (1 < nSampleSize)
                {
                    nSampleSize -= 1;
                    Android.Graphics.BitmapFactory.Options oOpt2 = new Android.Graphics.BitmapFactory.Options();
                    oOpt2.InSampleSize = nSampleSize;
                    oSrc = Android.Graphics.BitmapFactory.DecodeFile(szInFile, oOpt2);
                }
                else
                {
                    oSrc = Android.Graphics.BitmapFactory.DecodeFile(szInFile);
                }

                double dSrcWidth = oSrc.Width;
                double dSrcHeight = oSrc.Height;
                App.e("FilePage.CropCopyImageFile", "Org:" + dSrcWidth.ToString() + "x" + dSrcHeight.ToString());
                
                // For target 1:1 (1.0) and source 4000x3000 (1.333), the width is cut: cropW =
                // 3000 and left = 500. For target 16:9 (1.778), the height is cut: cropH = 2250
                // and top = 375.
                double dRatio1 = dWidth / dHeight;
                double dRatio2 = dSrcWidth / dSrcHeight;
                double dCropW = dSrcWidth;
                double dCropH = dSrcHeight;
                if (dRatio1 > dRatio2)
                {
                    dCropH = dSrcWidth / dRatio1;
                }
                else
                {
                    dCropW = dSrcHeight * dRatio1;
                }

                double dLeft    = (dSrcWidth - dCropW) / 2.0;
                double dTop     = (dSrcHeight - dCropH) / 2.0;

                Android.Graphics.Bitmap oDest = Android.Graphics.Bitmap.CreateBitmap(oSrc, 
                    (int)System.Math.Round(dLeft), 
                    (int)System.Math.Round(dTop), 
                    (int)System.Math.Round(dCropW), 
                    (int)System.Math.Round(dCropH));
                // CreateBitmap can return the source itself when the crop covers all of it.
                // Recycling the source in that case would destroy oDest before it is compressed.
                if (false == oDest.SameAs(oSrc))
                {
                    oSrc.Recycle();
                }

                using (System.IO.FileStream oStream = new System.IO.FileStream(szOutFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // The suffix test is case-sensitive, so ".PNG" is written as JPEG.
                    if (szOutFile.EndsWith(".png"))
                    {
                        oDest.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, oStream);
                    }
                    else
                    {
                        oDest.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 95, oStream);
                    }
                }

                oDest.Recycle();
            }
            catch (Exception e)
            {
                App.e("FilePage.CropCopyImageFile", e);
            }
        
        }

    }
}
