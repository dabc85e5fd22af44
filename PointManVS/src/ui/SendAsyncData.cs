/*
 * Carries file entries, CSV header names, and a subject and body, which both default to empty
 * strings.
 */
using System;
using System.Collections.Generic;

namespace PointManVS.ui
{
    public class SendAsyncData
    {
        public List<String> m_aFiles;
        public List<String> m_aCsvHeaderList;

        public String       m_szSubject         = "";
        public String       m_szBody            = "";

    }
}
