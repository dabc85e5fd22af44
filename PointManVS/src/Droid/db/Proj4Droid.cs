using System.Runtime.InteropServices;

using PointManVS.db;

namespace PointManVS.Droid.db
{
    /// <summary>
    /// P/Invoke wrappers over the bundled native "proj4" library. Contexts and transforms are raw
    /// native pointers that the caller must free with FreeContext and FreeTransform.
    /// </summary>
    public class Proj4Droid : Proj4
    {
        /// <summary> 
        /// Return the library version.
        /// </summary>
        [DllImport("proj4", SetLastError = false)]
        private extern static int libproj_Version();
        public override int Version()
        {
            return libproj_Version();
        }

        /// <summary> 
        /// Create an independent context.
        /// </summary>
        [DllImport("proj4", SetLastError = false)]
        private extern static System.IntPtr libproj_NewContext();
        public override System.IntPtr NewContext()
        {
            return libproj_NewContext();
        }

        /// <summary> 
        /// Free a context.
        /// </summary>
        /// <param name="nContext">Context to free</param>
        [DllImport("proj4", SetLastError = false)]
        private extern static void libproj_FreeContext(System.IntPtr nContext);
        public override void FreeContext(System.IntPtr nContext)
        {
            libproj_FreeContext(nContext);
        }

        /// <summary> 
        /// Set the path where PROJ will look for additional grid files
        /// </summary>
        /// <param name="nContext">Context</param>
        /// <param name="szDataPath">Dir path where extra data file can be found</param>
        [DllImport("proj4", SetLastError = false)]
        private extern static void libproj_SetDataPath(
            System.IntPtr nContext,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szDataPath);
        /// <summary>
        /// The path is marshalled as UTF-8, so non-ASCII directory names reach the native side
        /// intact.
        /// </summary>
        public override void SetDataPath(System.IntPtr nContext, string szDataPath)
        {
            libproj_SetDataPath(nContext, szDataPath);
        }

        /// <summary> 
        /// Returns a new Transform.
        /// </summary>
        /// <param name="nContext">Context</param>
        /// <param name="szSourceCrs">Input Crs definition</param>
        /// <param name="szTargetCrs">Output Crs definition</param>
        /// <returns>Transform</returns>
        [DllImport("proj4", SetLastError = false)]
        private extern static System.IntPtr libproj_NewTransform(
            System.IntPtr nContext,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szSourceCrs,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szTargetCrs);
        public override System.IntPtr NewTransform(
            System.IntPtr nContext,
            string szSourceCrs,
            string szTargetCrs)
        {
            return libproj_NewTransform(nContext, szSourceCrs, szTargetCrs);
        }

        /// <summary> 
        /// Returns a new Transform.
        /// </summary>
        /// <param name="nContext">Context</param>
        /// <param name="szTran">Transformation definition</param>
        /// <returns>Transform</returns>
        [DllImport("proj4", SetLastError = false)]
        private extern static System.IntPtr libproj_NewCoordTransform(
            System.IntPtr nContext,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szTran);
        public override System.IntPtr NewCoordTransform(
            System.IntPtr nContext,
            string szTran)
        {
            return libproj_NewCoordTransform(nContext, szTran);
        }

        /// <summary> 
        /// Free a Transform.
        /// </summary>
        /// <param name="nTransform">Transform</param>
        [DllImport("proj4", SetLastError = false)]
        private extern static void libproj_FreeTransform(System.IntPtr nTransform);
        public override void FreeTransform(System.IntPtr nTransform)
        {
            libproj_FreeTransform(nTransform);
        }

        /// <summary> 
        /// Transform coordinates.
        /// </summary>
        /// <param name="nTransform">Transform</param>
        /// <param name="dLon">X</param>
        /// <param name="dLat">Y</param>
        /// <param name="pdOut">Transformed output coordinates</param>
        [DllImport("proj4", SetLastError = false)]
        private extern static void libproj_Transform(
            System.IntPtr nTransform,
            double dLon,
            double dLat,
            [In, Out] double[] pdOut);
        /// <summary>
        /// pdOut is filled by the native code and must be allocated by the caller large enough for
        /// the output. The number of values written is set natively.
        /// </summary>
        public override void Transform(
            System.IntPtr nTransform,
            double dLon,
            double dLat,
            [In, Out] double[] pdOut)
        {
            libproj_Transform(nTransform, dLon, dLat, pdOut);
        }
       
        /// <summary> 
        /// Transform coordinates.
        /// </summary>
        /// <param name="oTransform">Transform</param>
        /// <param name="dLon">X</param>
        /// <param name="dLat">Y</param>
        /// <param name="pdOut">Transformed output coordinates</param>
        public override void Transform(
            Proj4Transform oTransform,
            double dLon,
            double dLat,
            [In, Out] double[] pdOut)
        {
            // The cast relies on Proj4Transform converting explicitly to the native handle.
            libproj_Transform(
                (System.IntPtr) oTransform,
                dLon,
                dLat,
                pdOut);
        }
        
        /// <summary> 
        /// Transform coordinates.
        /// </summary>
        /// <param name="nTransform">Transform</param>
        /// <param name="dLon">X</param>
        /// <param name="dLat">Y</param>
        /// <param name="dAlt">Z</param>
        /// <param name="pdOut">Transformed output coordinates</param>
        [DllImport("proj4", SetLastError = false)]
        private extern static void libproj_TransformZ(
            System.IntPtr nTransform,
            double dLon,
            double dLat,
            double dAlt,
            [In, Out] double[] pdOut);
        public override void Transform(
            System.IntPtr nTransform,
            double dLon,
            double dLat,
            double dAlt,
            [In, Out] double[] pdOut)
        {
            libproj_TransformZ(nTransform, dLon, dLat, dAlt, pdOut);
        }
        
        /// <summary> 
        /// Transform coordinates.
        /// </summary>
        /// <param name="oTransform">Transform</param>
        /// <param name="dLon">X</param>
        /// <param name="dLat">Y</param>
        /// <param name="dAlt">Z</param>
        /// <param name="pdOut">Transformed output coordinates</param>
        public override void Transform(
            Proj4Transform oTransform,
            double dLon,
            double dLat,
            double dAlt,
            [In, Out] double[] pdOut)
        {
            libproj_TransformZ(
                (System.IntPtr) oTransform,
                dLon,
                dLat,
                dAlt,
                pdOut);
        }
        
        /// <summary> 
        /// Transform coordinates
        /// </summary>
        /// <param name="nTransform">Transform</param>
        /// <param name="dLon">X</param>
        /// <param name="dLat">Y</param>
        /// <param name="dAlt">Z</param>
        /// <param name="dTime">Epoch (year frac)</param>
        /// <param name="pdOut">Transformed output coordinates</param>
        [DllImport("proj4", SetLastError = false)]
        private extern static void libproj_TransformZT(
            System.IntPtr nTransform,
            double dLon,
            double dLat,
            double dAlt,
            double dTime,
            [In, Out] double[] pdOut);
        public override void Transform(
            System.IntPtr nTransform,
            double dLon,
            double dLat,
            double dAlt,
            double dTime,
            [In, Out] double[] pdOut)
        {
            libproj_TransformZT(nTransform, dLon, dLat, dAlt, dTime, pdOut);
        }
        
        /// <summary> 
        /// Transform coordinates.
        /// </summary>
        /// <param name="oTransform">Transform</param>
        /// <param name="dLon">X</param>
        /// <param name="dLat">Y</param>
        /// <param name="dAlt">Z</param>
        /// <param name="dTime">Epoch (year frac)</param>
        /// <param name="pdOut">Transformed output coordinates</param>
        public override void Transform(
            Proj4Transform oTransform,
            double dLon,
            double dLat,
            double dAlt,
            double dTime,
            [In, Out] double[] pdOut)
        {
            libproj_TransformZT(
                (System.IntPtr) oTransform,
                dLon,
                dLat,
                dAlt,
                dTime,
                pdOut);
        }
        
        /// <summary> 
        /// Return the last error reported for the Context.
        /// </summary>
        /// <param name="nContext">Context</param>
        /// <returns>Error code</returns>
        [DllImport("proj4", SetLastError = false)]
        private extern static int libproj_GetContextError(System.IntPtr nContext);
        /// <summary>
        /// Error codes are per context or per transform. Check the one that was used for the failed
        /// call.
        /// </summary>
        public override int GetContextError(System.IntPtr nContext)
        {
            return libproj_GetContextError(nContext);
        }

        /// <summary> 
        /// Return the last error reported for the Transform.
        /// </summary>
        /// <param name="nTransform">Transform</param>
        /// <returns>Error code</returns>
        [DllImport("proj4", SetLastError = false)]
        private extern static int libproj_GetTransformError(System.IntPtr nTransform);
        public override int GetTransformError(System.IntPtr nTransform)
        {
            return libproj_GetTransformError(nTransform);
        }

        /// <summary> 
        /// Returns the text associated with an error code.
        /// </summary>
        /// <param name="nError">An error code</param>
        /// <returns>Error text</returns>
        [DllImport("proj4", SetLastError = false)]
        [return: MarshalAs(UnmanagedType.LPUTF8Str)]
        private extern static string libproj_GetErrorText(int nError);
        /// <summary>
        /// The returned string is copied from native memory during marshalling.
        /// </summary>
        public override string GetErrorText(int nError)
        {
            return libproj_GetErrorText(nError);
        }
    }
}
