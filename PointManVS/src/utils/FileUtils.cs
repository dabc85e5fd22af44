using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PointManVS.utils
{
    /// <summary>
    /// File, folder and zip helpers. Errors are thrown to the caller.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Copies a file, replacing the target
        /// </summary>
        public static void CopyFile(string szSrcFile, string szDestFile)
        {
            File.Copy(szSrcFile, szDestFile, true);
        }

        /// <summary>
        /// Copies a folder with all its files and subfolders, replacing files that are already
        /// in the target
        /// </summary>
        public static void CopyDir(string szSrcDir, string szDestDir)
        {
            Directory.CreateDirectory(szDestDir);

            foreach (string szFile in Directory.GetFiles(szSrcDir))
            {
                File.Copy(szFile, Path.Combine(szDestDir, Path.GetFileName(szFile)), true);
            }

            foreach (string szDir in Directory.GetDirectories(szSrcDir))
            {
                CopyDir(szDir, Path.Combine(szDestDir, Path.GetFileName(szDir)));
            }
        }

        /// <summary>
        /// Deletes a folder and everything in it; a missing folder is left alone
        /// </summary>
        public static void DeleteDir(string szDir)
        {
            if (Directory.Exists(szDir))
            {
                Directory.Delete(szDir, true);
            }
        }

        /// <summary>
        /// Bytes in all the files of a folder and its subfolders; 0 for a missing folder
        /// </summary>
        public static long DirSize(string szDir)
        {
            long nSize = 0;

            if (Directory.Exists(szDir))
            {
                foreach (string szFile in Directory.GetFiles(szDir, "*", SearchOption.AllDirectories))
                {
                    nSize += new FileInfo(szFile).Length;
                }
            }

            return nSize;
        }

        /// <summary>
        /// Last write time of a file in seconds since 1970 UTC, the unit of
        /// StrUtils.ToUnixTimestamp
        /// </summary>
        public static long LastModified(string szFile)
        {
            return StrUtils.ToUnixTimestamp(File.GetLastWriteTimeUtc(szFile));
        }

        /// <summary>
        /// The rest of the stream, from its current position to its end
        /// </summary>
        public static byte[] ReadFully(FileStream oStream)
        {
            using (MemoryStream oMemory = new MemoryStream())
            {
                oStream.CopyTo(oMemory);
                return oMemory.ToArray();
            }
        }

        /// <summary>
        /// A file's text, read as UTF-8
        /// </summary>
        public static string FileToUTF8(string szFile)
        {
            return File.ReadAllText(szFile, Encoding.UTF8);
        }

        /// <summary>
        /// Unpacks a zip file into a folder, replacing files that are already there
        /// </summary>
        public static void UnpackZipFile(string szZipFile, string szDestDir)
        {
            ZipFile.ExtractToDirectory(szZipFile, szDestDir, true);
        }

        /// <summary>
        /// Writes a new zip file holding the files, each named by its path relative to szBaseDir
        /// </summary>
        public static void CreateZipFile(string szZipFile, string szBaseDir, List<string> aFiles)
        {
            if (File.Exists(szZipFile))
            {
                File.Delete(szZipFile);
            }

            using (ZipArchive oZip = ZipFile.Open(szZipFile, ZipArchiveMode.Create))
            {
                foreach (string szFile in aFiles)
                {
                    string szEntry = Path.GetRelativePath(szBaseDir, szFile).Replace(Path.DirectorySeparatorChar, '/');
                    oZip.CreateEntryFromFile(szFile, szEntry);
                }
            }
        }

        /// <summary>
        /// Copies an asset (App.getAssetStream) to a file, replacing it
        /// </summary>
        public static void CopyResourceFile(string szResName, string szDestFile)
        {
            using (Stream oStream = App.getAssetStream(szResName))
            {
                using (FileStream oFile = File.Create(szDestFile))
                {
                    oStream.CopyTo(oFile);
                }
            }
        }

        /// <summary>
        /// Creates an empty SQLite database file, replacing any file of that name. SQLite takes
        /// an empty file as an empty database.
        /// </summary>
        public static void CreateSqliteFile(string szFile)
        {
            File.Create(szFile).Dispose();
        }

        /// <summary>
        /// The path with szAppend added to the file name before its extension, e.g.
        /// "/a/page.png" and "-1" give "/a/page-1.png"
        /// </summary>
        public static string UpdateFileName(string szFile, string szAppend)
        {
            return Path.Combine(Path.GetDirectoryName(szFile), Path.GetFileNameWithoutExtension(szFile) + szAppend + Path.GetExtension(szFile));
        }

        /// <summary>
        /// Whether an image asset is a nine-patch, named *.9.png
        /// </summary>
        public static bool IsPatchNine(string szFile)
        {
            return szFile.EndsWith(".9.png", StringComparison.OrdinalIgnoreCase);
        }
    }
}
