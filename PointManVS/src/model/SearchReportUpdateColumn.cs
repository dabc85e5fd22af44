using System;
using System.Collections.Generic;

namespace PointManVS.model
{
    /// <summary>
    /// class SearchReportUpdateColumn
    /// </summary>
    public class SearchReportUpdateColumn : SearchReportColumnBase
    {
        /**
         * This is a filter list hash. If the selected value in the filter box is from a standard picklist(SubType=1).
         * Then the filtered list subset from the dependency picklist db is loaded here.
         */
        public utils.ListHash<List<string>> m_oPickListHashFiltered;
        /**
         * This is a search filter hash. If the selected value in the search box is from a standard picklist(SubType=2).
         * Then it is loaded here.
         * If the selected value is a string, result of search by last input and used to call search api.
         */
        public utils.ListHash<string> m_oPickListSearchFilterHash;
        /// <summary>
        /// EnableColumn hash for search filter
        /// </summary>
        public utils.ListHash<string> m_oEnableColumnsHash;

        /// <summary>
        /// List for search row card
        /// </summary>
        public List<SearchReportColumnSetRule> m_aSetRules;

        /// <summary>
        /// Default String
        /// </summary>
        public String m_szDefault = "";

        public SearchReportUpdateColumn()
        {
            
        }

        /// <summary>
        /// Used when only the ID, display flag and default value are known; the name, type, subtype
        /// and picklist stay unset.
        /// </summary>
        public SearchReportUpdateColumn(String szID, int nShow, String szDefault="")
        {
            m_szColumnID = szID;
            m_nDisplay = nShow;
            m_szDefault = szDefault;
        }

        /// <summary>
        /// The picklist hash is stored by reference, not copied, so it stays shared with the
        /// caller.
        /// </summary>
        public SearchReportUpdateColumn(string szID, string szName, int nShow, int nType, int nSubType, utils.ListHash<List<string>> oPickListHash, string szDefault="")
        {
            m_szColumnID = szID;
            m_szName = szName;
            m_nDisplay = nShow;
            m_nType = nType;
            m_nSubType = nSubType;
            m_oPickListHash = oPickListHash;
            m_szDefault = szDefault;
        }

        /// <summary>
        /// Copy handles the base fields; the three hashes below are duplicated so that filtering
        /// the copy leaves this column's lists alone.
        /// </summary>
        public SearchReportUpdateColumn Dup()
        {
            SearchReportUpdateColumn oCol = new SearchReportUpdateColumn();
            oCol.Copy(this);
            oCol.m_szDefault = m_szDefault;
            oCol.m_oPickListHashFiltered = (m_oPickListHashFiltered == null) ? null : m_oPickListHashFiltered.Dup();
            oCol.m_oPickListSearchFilterHash = (m_oPickListSearchFilterHash == null) ? null : m_oPickListSearchFilterHash.Dup();
            oCol.m_oEnableColumnsHash = (m_oEnableColumnsHash == null) ? null : m_oEnableColumnsHash.Dup();
            oCol.m_aSetRules = (m_aSetRules == null) ? null : new List<SearchReportColumnSetRule>(m_aSetRules);

            return oCol;
        }

        public override string ToString()
        {
            return m_szName;
        }

        /// <summary>
        /// return the filtered picklist if it exists or m_oPickList
        /// </summary>
        /// <returns>List String</returns>
        public utils.ListHash<List<string>> getPickList()
        {
            // if a filtered structure exists, return it
            if (m_oPickListHashFiltered != null)
            {
                return m_oPickListHashFiltered;
            }

            // otherwise
            return m_oPickListHash;
        }

        /**
         * Filter the m_oPickListHash into m_oPickListHashFiltered
         * @param szFilter - the current value of the column that is doing the filtering
         * @param nColumn - the column number to filter on from the external picklist
         */
        public void filterPickList(String szFilter, int nColumn, bool bNew)
        {
            // for pick list with hash value
            if (m_nSubType == SUBTYPE_PICKLIST)
            {
                // Without a base picklist there is nothing to filter, and the filtered list keeps
                // whatever it held before.
                if (m_oPickListHash == null)
                {
                    return;
                }

                // make a duplicate of the pick list
                if (bNew || m_oPickListHashFiltered == null)
                {
                    // Filter a duplicate so removals never touch m_oPickListHash, which later
                    // calls copy from again.
                    m_oPickListHashFiltered = m_oPickListHash.Dup();
                }

                // loop through it
                for (int i=0; i < m_oPickListHashFiltered.size(); i++)
                {
                    // Each entry is a row of the external picklist; nColumn selects the cell
                    // compared with szFilter, using an exact ordinal match.
                    List<string> oKeyValue = m_oPickListHashFiltered.@get(i);

                    // and if this entry does not match nColumn in the external column picklist, then remove it
                    if (szFilter.CompareTo(oKeyValue[nColumn]) != 0)
                    {
                        m_oPickListHashFiltered.@remove(i);
                        // Removal shifts the next entry into index i, so step back to test it on
                        // the next pass.
                        i--;
                    }
                }
            }
        }

        /**
         * Filter the m_oPickListSearchFilterHash into the orginal lastinput and save in the hash
         * @param szFilter - the current value of the column that is doing the filtering
         * @param szColumnID - the column ID
         * @param bNew - the filter for new or filtered existings settings
         */
        public void filterSearchPickList(String szFilter, String szColumnID, bool bNew)
        {
            // for pick list with hash value
            if (m_nSubType == SUBTYPE_PICKLIST_SEARCH)
            {
                // create a new filter hash
                if (bNew || m_oPickListSearchFilterHash == null)
                {
                    m_oPickListSearchFilterHash = new utils.ListHash<string>();
                }

                // update the hash
                m_oPickListSearchFilterHash.put(szColumnID, szFilter);
            }
        }

    }
}
