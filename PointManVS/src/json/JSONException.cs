using System;

namespace PointManVS.json
{
    ///  <summary>
    ///  JSON parse or access error
    ///  </summary>
    public class JSONException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="szMessage"></param>
        public JSONException(string szMessage) : base(szMessage)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="szMessage"></param>
        /// <param name="oInner"></param>
        public JSONException(string szMessage, Exception oInner) : base(szMessage, oInner)
        {
        }
    }
}
