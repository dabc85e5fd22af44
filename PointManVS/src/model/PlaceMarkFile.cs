/*
 * Describes one attached file: its id, name, type, form ids, note, annotations and extra metadata.
 * Dup copies the strings, takes the metadata hash from its Dup, and rebuilds the annotation list
 * from each annotation's Dup.
 */
using System;
using System.IO;
using System.Collections.Generic;



namespace PointManVS.model
{
    public class PlaceMarkFile
    {
        public String m_szFileID;   // Not File name but unique id given to this file
        public String m_szFileName;
        public String m_szFileType;
        public String m_szMasterFormID;
        public String m_szHtmlFormID;
        public List<Annotation> m_oAnnList;
        public String m_szNote;
        public PointManVS.utils.ListHash<String> m_oMetaExtra;


        public PlaceMarkFile Dup()
        {
            PlaceMarkFile o = new PlaceMarkFile();

            o.m_szFileID = this.m_szFileID;
            o.m_szFileName = this.m_szFileName;
            o.m_szFileType = this.m_szFileType;
            o.m_szMasterFormID = this.m_szMasterFormID;
            o.m_szHtmlFormID = this.m_szHtmlFormID;
            o.m_szNote = this.m_szNote;
            o.m_oMetaExtra = this.m_oMetaExtra == null ? null : this.m_oMetaExtra.Dup();


            // A null annotation list stays null in the copy. An empty one becomes a new empty
            // list.
            if (this.m_oAnnList != null)
            {
                List<Annotation> aList = new List<Annotation>();
                for (int i = 0; i < this.m_oAnnList.Count; i++)
                {
                    Annotation ann = this.m_oAnnList[i];
                    aList.Add(ann.Dup());
                }
                o.m_oAnnList = aList;
            }


            return o;
        }
    }
}
