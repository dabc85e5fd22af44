// Stand-in for the app's server (none can be had here): its storage. The server keeps everything
// as JSON files in one data folder (see seed/README.txt for the layout); this class reads and
// writes them by their path relative to that folder.
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PointManServer
{
    /// <summary>
    /// The JSON files of the server's data folder. Callers hold the server's lock, so a file is
    /// read and written by one request at a time.
    /// </summary>
    public class DataStore
    {
        private static readonly JsonSerializerOptions g_oWriteOptions = new JsonSerializerOptions { WriteIndented = true };
        private static readonly Encoding g_oUtf8 = new UTF8Encoding(false);
        private readonly string m_szDir;

        public DataStore(string szDir)
        {
            m_szDir = Path.GetFullPath(szDir);
        }

        public string Dir
        {
            get { return m_szDir; }
        }

        /// <summary>
        /// The full path of a file given by its parts (e.g. "maps", szMapID + ".txt"). A part that
        /// would leave the data folder (an id such as "../x" taken from a URL) gives null.
        /// </summary>
        public string PathOf(params string[] aParts)
        {
            foreach (string szPart in aParts)
            {
                if (string.IsNullOrEmpty(szPart) || szPart.Contains('/') || szPart.Contains('\\') || szPart == "..")
                {
                    return null;
                }
            }
            return Path.Combine(m_szDir, Path.Combine(aParts));
        }

        /// <summary>
        /// The parsed file, or null when it does not exist (or its path is refused).
        /// </summary>
        public JsonNode Read(params string[] aParts)
        {
            string szFile = PathOf(aParts);
            if (szFile == null || !File.Exists(szFile))
            {
                return null;
            }
            return JsonNode.Parse(File.ReadAllText(szFile, Encoding.UTF8));
        }

        /// <summary>
        /// The parsed file as an object, or a new empty object when it does not exist.
        /// </summary>
        public JsonObject ReadObject(params string[] aParts)
        {
            JsonObject oObject = Read(aParts) as JsonObject;
            return oObject ?? new JsonObject();
        }

        /// <summary>
        /// Writes the node to the file, creating its folder. False when the path is refused.
        /// </summary>
        public bool Write(JsonNode oNode, params string[] aParts)
        {
            string szFile = PathOf(aParts);
            if (szFile == null)
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(szFile));
            File.WriteAllText(szFile, oNode.ToJsonString(g_oWriteOptions), g_oUtf8);
            return true;
        }

        /// <summary>
        /// Appends text to a file of the data folder (the outbox).
        /// </summary>
        public void Append(string szText, params string[] aParts)
        {
            string szFile = PathOf(aParts);
            Directory.CreateDirectory(Path.GetDirectoryName(szFile));
            File.AppendAllText(szFile, szText, g_oUtf8);
        }

        /// <summary>
        /// True when the data folder holds no file yet.
        /// </summary>
        public bool IsEmpty()
        {
            return !Directory.Exists(m_szDir) || Directory.GetFileSystemEntries(m_szDir).Length == 0;
        }

        /// <summary>
        /// Copies a folder tree into the data folder, keeping its layout.
        /// </summary>
        public void CopyFrom(string szSourceDir)
        {
            foreach (string szFile in Directory.GetFiles(szSourceDir, "*", SearchOption.AllDirectories))
            {
                string szDest = Path.Combine(m_szDir, Path.GetRelativePath(szSourceDir, szFile));
                Directory.CreateDirectory(Path.GetDirectoryName(szDest));
                File.Copy(szFile, szDest, true);
            }
        }
    }
}
