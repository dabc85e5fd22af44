// Stand-in for the app's server (none can be had here): its map file routes, as the client calls
// them (db/AppData.FilesAndTiles.cs, db/AppDataCore.cs): MapFile/Create, Update, Rotate, Delete,
// GetFile, the bucket upload (MapFile/GetFileBucket, a PUT to the bucket URL, then the POST that
// carries the token) and Local/GetFile for local mode (geoid zips). Files are stored by id
// (files/<id>, beside it files/<id>.json with name, type, map and table) and answered as stored;
// the MapFile replies are {"Error":false,"Message":"OK",…}, a missing file
// {"Error":true,"Message":"File not found."}.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace PointManServer
{
    public partial class Server
    {
        private const string FILE_NOT_FOUND = "File not found.";

        private void AddFileRoutes()
        {
            AddRoute(null, "api/MapFile/Create", true, OnCreateMapFile);
            AddRoute(null, "api/MapFile/Update/{id}", true, OnUpdateMapFile);
            AddRoute(null, "api/MapFile/Rotate/{id}", true, OnRotateMapFile);
            AddRoute(null, "api/MapFile/Delete/{id}", true, OnDeleteMapFile);
            AddRoute(null, "api/MapFile/GetFile/{id}", true, OnGetStoredFile);
            AddRoute(null, "api/MapFile/GetFileBucket", true, OnGetFileBucket);
            AddRoute("PUT", "api/MapFile/Bucket/{token}", false, OnPutBucket);
            AddRoute(null, "api/Local/GetFile/{id}", false, OnGetStoredFile);
        }

        /// <summary>
        /// The MapFile reply the client reads (db/AppDataCore.cs, object 5): "Error" false and a
        /// "Message"; an error reply with "File not found." is taken as a file deleted by someone
        /// else.
        /// </summary>
        private static JsonObject MapFileReply(bool bError, string szMessage)
        {
            return new JsonObject { ["Error"] = bError, ["Message"] = szMessage };
        }

        /// <summary>The stored bytes of a map file, or null.</summary>
        private byte[] ReadFileBytes(string szID)
        {
            string szFile = m_oStore.PathOf("files", szID);
            return szFile != null && File.Exists(szFile) ? File.ReadAllBytes(szFile) : null;
        }

        /// <summary>
        /// Stores a map file's bytes and its record (name, content type, map, table, time).
        /// False when the id is refused.
        /// </summary>
        private bool WriteFile(string szID, byte[] aData, JsonObject oMeta)
        {
            string szFile = m_oStore.PathOf("files", szID);
            if (szFile == null || szID.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(szFile));
            File.WriteAllBytes(szFile, aData);
            oMeta["modified"] = DateTime.UtcNow.ToString("o");
            return m_oStore.Write(oMeta, "files", szID + ".json");
        }

        /// <summary>
        /// The body of a MapFile upload: the posted bytes, or, when the request carries a Token
        /// (the bucket upload, db/AppDataCore.cs:113-170), the bytes PUT to that bucket, which are
        /// then taken out of it. Null when the token is not known.
        /// </summary>
        private byte[] UploadBody(ServerRequest oRequest)
        {
            string szToken = oRequest.Query("Token");
            if (szToken.Length == 0)
            {
                return oRequest.Body();
            }
            string szBucket = m_oStore.PathOf("buckets", szToken);
            if (szBucket == null || !File.Exists(szBucket))
            {
                return null;
            }
            byte[] aData = File.ReadAllBytes(szBucket);
            File.Delete(szBucket);
            return aData;
        }

        /// <summary>
        /// MapFile/Create?FileName&TableID&NewID&MapID (POST the bytes, or the token of a bucket
        /// upload): stores the file under the client's NewID.
        /// {"Error":false,"Message":"OK","ID","URL"}, the URL being its GetFile address.
        /// </summary>
        private void OnCreateMapFile(ServerRequest oRequest)
        {
            string szID = oRequest.Query("NewID");
            string szMapID = oRequest.Query("MapID");
            byte[] aData = UploadBody(oRequest);
            if (aData == null)
            {
                oRequest.Json(MapFileReply(true, "Unknown bucket token."));
                return;
            }
            JsonObject oMeta = new JsonObject
            {
                ["id"] = szID,
                ["name"] = oRequest.Query("FileName"),
                ["type"] = oRequest.ContentType,
                ["map"] = szMapID,
                ["table"] = oRequest.Query("TableID"),
                ["user"] = oRequest.m_szUser
            };
            if (szID.Length == 0 || !WriteFile(szID, aData, oMeta))
            {
                oRequest.Json(MapFileReply(true, "Invalid file id."));
                return;
            }
            JsonObject oReply = MapFileReply(false, "OK");
            oReply["ID"] = szID;
            oReply["URL"] = BaseUrl + "MapFile/GetFile/" + Uri.EscapeDataString(szID) + "?MapID=" + Uri.EscapeDataString(szMapID);
            oRequest.Json(oReply);
        }

        /// <summary>
        /// MapFile/Update/{id}?FileName&MapID (POST the bytes, or a bucket token): replaces a
        /// stored file's bytes and name. "File not found." when it is not stored.
        /// </summary>
        private void OnUpdateMapFile(ServerRequest oRequest)
        {
            string szID = oRequest.Param("id");
            JsonObject oMeta = m_oStore.Read("files", szID + ".json") as JsonObject;
            if (oMeta == null)
            {
                oRequest.Json(MapFileReply(true, FILE_NOT_FOUND));
                return;
            }
            byte[] aData = UploadBody(oRequest);
            if (aData == null)
            {
                oRequest.Json(MapFileReply(true, "Unknown bucket token."));
                return;
            }
            if (oRequest.Query("FileName").Length > 0)
            {
                oMeta["name"] = oRequest.Query("FileName");
            }
            if (!string.IsNullOrEmpty(oRequest.ContentType))
            {
                oMeta["type"] = oRequest.ContentType;
            }
            WriteFile(szID, aData, oMeta);
            oRequest.Json(MapFileReply(false, "OK"));
        }

        /// <summary>
        /// MapFile/Rotate/{id}?Degrees&MapID (POST, no body): turns a stored image clockwise by
        /// the quarter turn given (90, 180 or 270, db/GeoWriter.cs SaveRotateMapFile) and stores
        /// it as JPEG. A file that is not an image is refused.
        /// </summary>
        private void OnRotateMapFile(ServerRequest oRequest)
        {
            string szID = oRequest.Param("id");
            JsonObject oMeta = m_oStore.Read("files", szID + ".json") as JsonObject;
            byte[] aData = oMeta == null ? null : ReadFileBytes(szID);
            if (aData == null)
            {
                oRequest.Json(MapFileReply(true, FILE_NOT_FOUND));
                return;
            }
            int nDegrees;
            if (!int.TryParse(oRequest.Query("Degrees"), out nDegrees) || nDegrees % 90 != 0)
            {
                oRequest.Json(MapFileReply(true, "Invalid degrees."));
                return;
            }
            byte[] aRotated = RotateImage(aData, ((nDegrees % 360) + 360) % 360);
            if (aRotated == null)
            {
                oRequest.Json(MapFileReply(true, "The file is not an image."));
                return;
            }
            oMeta["type"] = "image/jpeg";
            WriteFile(szID, aRotated, oMeta);
            oRequest.Json(MapFileReply(false, "OK"));
        }

        /// <summary>
        /// The image turned clockwise by 0, 90, 180 or 270 degrees, as JPEG; null when the bytes
        /// are not an image.
        /// </summary>
        private static byte[] RotateImage(byte[] aData, int nDegrees)
        {
            using (SKData oData = SKData.CreateCopy(aData))
            using (SKCodec oCodec = SKCodec.Create(oData))
            using (SKBitmap oSource = oCodec == null ? null : SKBitmap.Decode(oCodec))
            {
                if (oSource == null)
                {
                    return null;
                }
                bool bSwap = nDegrees == 90 || nDegrees == 270;
                int nWidth = bSwap ? oSource.Height : oSource.Width;
                int nHeight = bSwap ? oSource.Width : oSource.Height;
                using (SKBitmap oTarget = new SKBitmap(nWidth, nHeight))
                {
                    using (SKCanvas oCanvas = new SKCanvas(oTarget))
                    {
                        oCanvas.Translate(nWidth / 2f, nHeight / 2f);
                        oCanvas.RotateDegrees(nDegrees);
                        oCanvas.Translate(-oSource.Width / 2f, -oSource.Height / 2f);
                        oCanvas.DrawBitmap(oSource, 0, 0);
                    }
                    using (SKData oJpeg = oTarget.Encode(SKEncodedImageFormat.Jpeg, 90))
                    {
                        return oJpeg.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// MapFile/Delete/{id}?MapID (POST, empty body): removes the stored file.
        /// "File not found." when it is not stored.
        /// </summary>
        private void OnDeleteMapFile(ServerRequest oRequest)
        {
            string szID = oRequest.Param("id");
            string szFile = m_oStore.PathOf("files", szID);
            string szMeta = m_oStore.PathOf("files", szID + ".json");
            if (szFile == null || !File.Exists(szMeta))
            {
                oRequest.Json(MapFileReply(true, FILE_NOT_FOUND));
                return;
            }
            File.Delete(szMeta);
            if (File.Exists(szFile))
            {
                File.Delete(szFile);
            }
            oRequest.Json(MapFileReply(false, "OK"));
        }

        /// <summary>
        /// MapFile/GetFile/{id}?MapID and, in local mode, Local/GetFile/{id}: the stored bytes,
        /// with the stored content type; 404 when not stored.
        /// </summary>
        private void OnGetStoredFile(ServerRequest oRequest)
        {
            string szID = oRequest.Param("id");
            byte[] aData = ReadFileBytes(szID);
            if (aData == null)
            {
                oRequest.Error(404, "notFound", FILE_NOT_FOUND);
                return;
            }
            string szType = (string)m_oStore.Read("files", szID + ".json")?["type"];
            oRequest.Send(200, string.IsNullOrEmpty(szType) ? "application/octet-stream" : szType, aData);
        }

        /// <summary>
        /// MapFile/GetFileBucket?TableID&MapID: a new bucket for a large upload,
        /// {"Error":false,"Message":"OK","URL","Token"}. The client PUTs the bytes to URL, then
        /// sends Create or Update with "&Token=".
        /// </summary>
        private void OnGetFileBucket(ServerRequest oRequest)
        {
            string szToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            string szBucket = m_oStore.PathOf("buckets", szToken);
            Directory.CreateDirectory(Path.GetDirectoryName(szBucket));
            File.WriteAllBytes(szBucket, new byte[0]);
            JsonObject oReply = MapFileReply(false, "OK");
            oReply["URL"] = BaseUrl + "MapFile/Bucket/" + szToken;
            oReply["Token"] = szToken;
            oRequest.Json(oReply);
        }

        /// <summary>
        /// PUT MapFile/Bucket/{token}: keeps the bytes until the Create or Update that names the
        /// token. Like a storage bucket's signed URL it needs no session, only a token the server
        /// gave out; 200 with no body.
        /// </summary>
        private void OnPutBucket(ServerRequest oRequest)
        {
            string szBucket = m_oStore.PathOf("buckets", oRequest.Param("token"));
            if (szBucket == null || !File.Exists(szBucket))
            {
                oRequest.Error(404, "notFound", "No such bucket.");
                return;
            }
            File.WriteAllBytes(szBucket, oRequest.Body());
            oRequest.Send(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(""));
        }
    }
}
