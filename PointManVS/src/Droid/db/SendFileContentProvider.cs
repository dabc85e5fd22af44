/*
 * Exposes files on external storage to other apps as read-only content URIs under this app's
 * provider authority. The static helpers turn file URLs or relative paths into such URIs. Both
 * OpenFile methods, the static one and the provider override, map a URI's path back to a file,
 * refuse it unless its folder lies under the external storage directory, and open it for reading.
 * Query answers the display name and size columns, GetType guesses a MIME type from the extension,
 * and inserts, updates and deletes throw.
 */
using System;

using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Webkit;
using Java.IO;
using Uri = Android.Net.Uri;

namespace PointManVS.Droid.db {
    /// <summary>
    /// Not exported, so other apps reach files only through URI permissions that are granted per
    /// intent.
    /// </summary>
    [ContentProvider(new string[] { "com.lorvadex.pointman.vs" },
        Enabled = true, Exported = false, GrantUriPermissions = true)]
    public class SendFileContentProvider : ContentProvider {

        private const String URI_PREFIX = "content://com.lorvadex.pointman.vs";

        public static String fromFileURL(String szURL)
        {
            if (szURL == null)
            {
                return "";
            }
            return szURL.Replace("file://", URI_PREFIX);
        }

        public static Uri fromFileToUri(File oFile)
        {
            return Uri.Parse(fromFileURL(Uri.FromFile(oFile).ToString()));
        }

        public static String constructUri(String szURL)
        {
            if (szURL == null)
            {
                return ""; 
            }
            // Relative strings such as /x/y.csv get the prefix put in front; absolute URIs of any
            // scheme pass through unchanged.
            Uri oURI = Uri.Parse(szURL);
            if (!oURI.IsAbsolute)
            {
                return URI_PREFIX + szURL;
            }
            return szURL;
        }

        public static bool IsFile(String szURL)
        {
            if (szURL == null)
            {
                return false;
            }
            Uri uri = Uri.Parse(szURL);
            // True only for content URIs of this provider's authority, which OpenFile can map back
            // to a path.
            return "content".Equals(uri.Scheme) && "com.lorvadex.pointman.vs".Equals(uri.Authority);
        }

        public static InputStream OpenFile(String szURL)
        {
            if (szURL == null)
            {
                throw new FileNotFoundException();
            }
            Uri oURI = Uri.Parse(szURL);
            File oFile = new File(oURI.Path);
            CheckAccessToFile(oFile);
            return new FileInputStream(oFile);
        }
        
        // Compares the canonical parent folder, so ".." segments and symbolic links are resolved
        // first; a null file or any exception ends in FileNotFoundException.
        private static void CheckAccessToFile(File oFile)
        {
            try {
                if (oFile != null)
                {
                    String szPath = oFile.CanonicalFile.Parent;

                    // Make sure we're looking into the SD card (emulated or not).
                    String szSDCard = Android.OS.Environment.ExternalStorageDirectory.CanonicalPath;

                    if (szPath.StartsWith(szSDCard))
                        return;
                }
            } catch (Exception) {}

            throw new FileNotFoundException();
        }

        public override ParcelFileDescriptor OpenFile(Uri oURI, string szMode) {
            if (oURI == null)
            {
                return null;
            }
            File oFile = new File(oURI.Path);
            CheckAccessToFile(oFile);

            // Opened read-only, whatever mode szMode asks for.
            return ParcelFileDescriptor.Open(oFile, ParcelFileMode.ReadOnly);
        }


        public override bool OnCreate()
        {
            return true;
        }

        public override int Delete(Uri uri, string s, string[] ass)
        {
            throw new Java.Lang.UnsupportedOperationException("Not supported by this provider");
        }

        public override String GetType(Uri oUri)
        {
            String szType = null;
            // The extension is taken from the URI text; an unknown or missing extension falls back
            // to a generic binary type.
            String szExtension = MimeTypeMap.GetFileExtensionFromUrl(oUri.ToString());
            if (szExtension != null)
            {
                szType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(szExtension);
            }
            if (szType == null)
            {
                szType = "application/octet-stream";
            }
            return szType;
        }

        public override Uri Insert(Uri uri, ContentValues contentvalues)
        {
            throw new Java.Lang.UnsupportedOperationException("Not supported by this provider");
        }

        private static string[] COLUMNS = {
            Android.Provider.OpenableColumns.DisplayName,
            Android.Provider.OpenableColumns.Size
        };

        // Builds a one-row cursor holding only the requested columns it knows, in request order;
        // for example, a projection of size, other and display name gives the columns size and
        // display name.
        public override ICursor Query(Uri oUri, string[] aProjection, string szSelection, string[] aSelectionArgs, string szSortOrder)
        {
            File oFile = new File(oUri.Path);

            // A null projection means all supported columns.
            if (aProjection == null)
            {
                aProjection = COLUMNS;
            }

            int colCount = 0;
            String[] cols = new String[aProjection.Length];
            Java.Lang.Object[] values = new Java.Lang.Object[aProjection.Length];
            for (int i = 0; i < aProjection.Length; i++)
            {
                if (Android.Provider.OpenableColumns.DisplayName.Equals(aProjection[i]))
                {
                    cols[colCount] = Android.Provider.OpenableColumns.DisplayName;
                    values[colCount++] = new Java.Lang.String(oFile.Name);
                }
                else if (Android.Provider.OpenableColumns.Size.Equals(aProjection[i]))
                {
                    cols[colCount] = Android.Provider.OpenableColumns.Size;
                    values[colCount++] = new Java.Lang.Long(oFile.Length());
                }
            }

            // Trimmed copies are made because the cursor takes its column count from the array
            // length, and unused slots would otherwise become null columns.
            String[] colRes = new String[colCount];
            Java.Lang.Object[] valueRes = new Java.Lang.Object[colCount];
            for (int i = 0; i < colCount; i++)
            {
                colRes[i] = cols[i];
                valueRes[i] = values[i];
            }
            
            MatrixCursor oReturnValues = new MatrixCursor(colRes, 1);
            oReturnValues.AddRow(valueRes);

            return oReturnValues;
        }
        
        public override int Update(Uri uri, ContentValues contentvalues, string s, string[] ass)
        {
            throw new Java.Lang.UnsupportedOperationException("Not supported by this provider");
        }
    }
}
