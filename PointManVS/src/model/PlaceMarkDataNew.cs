/*
 * Extends PlaceMarkData with a saved flag and a final geometry type code. canSave reports true
 * only once the working type m_nType has reached m_nFinalType, and isSaved and setSaved expose the
 * flag through the base overrides. Dup builds a separate object field by field, and set first
 * copies the base fields and then the two extra fields, but only when the source is also a
 * PlaceMarkDataNew. ProjectData.getTypeID reads m_nFinalType in place of m_nType for this class
 * when it picks a property configuration.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;


using PointManVS.db;
using PointManVS.utils;

namespace PointManVS.model
{
    public class PlaceMarkDataNew : PlaceMarkData
    {
        public bool m_bIsSaved;
        public int m_nFinalType;

        public PlaceMarkDataNew()
        {

        }

        /// <summary>
        /// True only when the current type equals the final type. For example, m_nType 0 with
        /// m_nFinalType 2 gives false.
        /// </summary>
        public override bool canSave()
        {
            if (m_nType == m_nFinalType)
                return true;

            return false;
        }

        public override bool isSaved()
        {
            return m_bIsSaved;
        }

        public override void setSaved(bool bSaved)
        {
            m_bIsSaved = bSaved;
        }

        /// <summary>
        /// Copies the flags and strings directly. Nullable members are filled from their own Dup
        /// call or from the base Dup helpers, so a null member stays null in the copy.
        /// </summary>
        public PlaceMarkDataNew Dup()
        {
            PlaceMarkDataNew o = new PlaceMarkDataNew();
            o.m_nFinalType = m_nFinalType;
            o.m_bIsSaved = m_bIsSaved;

            o.m_nType = this.m_nType;
            o.m_szName = this.m_szName;
            o.m_oProp = (this.m_oProp == null) ? null : this.m_oProp.Dup();
            o.m_aGeoTypes = DupGeoTypes();
            o.m_aGeoList = DupGeoList();
            o.m_oCircleCenter = this.m_oCircleCenter == null ? null : this.m_oCircleCenter.Dup();
            o.m_oAnnList = DupAnnList();
            o.m_szNote = this.m_szNote;
            o.m_oMetaExtra = this.m_oMetaExtra == null ? null : this.m_oMetaExtra.Dup();
            o.m_oFileList = DupFileList();
            o.m_szTableID = this.m_szTableID;
            o.m_szPlaceMarkID = this.m_szPlaceMarkID;
            o.m_szStyle = this.m_szStyle;
            o.m_bIsHtmlDesc = this.m_bIsHtmlDesc;

            return o;
        }
        public override void set(PlaceMarkData o)
        {
            base.set(o);
            // When the source is a plain PlaceMarkData, m_nFinalType and m_bIsSaved keep their
            // current values on this object.
            if (o is PlaceMarkDataNew)
            {
                m_nFinalType = ((PlaceMarkDataNew)o).m_nFinalType;
                m_bIsSaved = ((PlaceMarkDataNew)o).m_bIsSaved;
            }
        }
    }
}
