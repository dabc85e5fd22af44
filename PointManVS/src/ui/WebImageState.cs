/*
 * Holds a progress dialog, read-only/form/document/new-file flags, a form record, a data file
 * path, an initially empty list of page rectangles and a temp directory. OnDestroy is an empty
 * overridable hook.
 */
using System.Collections.Generic;
using PointManVS;
using PointManVS.json;
using PointManVS.utils;

using Xamarin.Forms;
using Xamarin.Essentials;
using PointManVS.model;
namespace PointManVS.ui {
    public class WebImageState {
        public ProgressDlg m_oProgDlg;
        public bool m_bReadOnly, m_bIsForm, m_bIsDoc, m_bIsNewFile;
        public PointManVS.db.JdfForm m_oJdfForm;
        public string m_szDataFile;
        public List<RectF> m_oNativePageLocs = new List<RectF>();
        public string m_oTempDir;
        public virtual void OnDestroy() {
        }
    }
}
