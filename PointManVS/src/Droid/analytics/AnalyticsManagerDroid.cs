using System;
using System.Collections.Generic;
using System.Text;

using PointManVS.analytics;

namespace PointManVS.Droid.analytics
{
    /// <summary>
    /// Android analytics sink: each event, with its parameters, goes to the log through App.e.
    /// </summary>
    class AnalyticsManagerDroid : AnalyticsManager
    {
        public AnalyticsManagerDroid()
        {
        }

        public override void logEvent(string szEventID, IDictionary<string, string> aParams)
        {
            try
            {
                StringBuilder oBuf = new StringBuilder(szEventID);
                // Null parameters log the event id alone; "login" with {a=1, b=2} gives the line
                // "login a=1 b=2".
                if (aParams != null)
                {
                    foreach (KeyValuePair<string, string> oParam in aParams)
                        oBuf.Append(" " + oParam.Key + "=" + oParam.Value);
                }
                // Any failure while building or writing the line is logged here and never reaches
                // the caller.
                App.e("AnalyticsManagerDroid.logEvent", oBuf.ToString());
            }
            catch (Exception e)
            {
                App.e("AnalyticsManagerDroid.logEvent", e);
            }
        }
    }
}
