/*
 * Backs the projects web page as a Xamarin.Forms view. It builds the project list JSON, turns the
 * page's JSON requests to create, edit or delete a project into SaveProjectAsync tasks, and
 * resolves a selected project ID into a ProjectData for OnSelectedProject. Finished tasks report
 * back by passing OnWebCallback a call string built from the callback name the page supplied.
 * Local mode works against the local project database, and AWS mode uses AppData's workspace and
 * project calls and then reloads maps. m_nDialogCount keeps the modal background up while page
 * dialogs are open.
 */
using PointManVS.analytics;
using PointManVS.db;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace PointManVS.ui
{
    public class WebProjectsView : View
    {
        //UI...
        public int m_nDialogCount;

        //CallBacks...
        public delegate void WebProjectsViewRenderer_OnWebCallback(string szCall);
        /// <summary>
        /// Receives a complete call string such as name( ); OnDestroy clears it, and every
        /// completion lambda null-checks it first.
        /// </summary>
        public WebProjectsViewRenderer_OnWebCallback OnWebCallback;

        public delegate void WebProjectsViewRenderer_OnSelectedProject(ProjectData oProject);
        /// <summary>
        /// Called only when OnSelectProject finds a project with a matching ID.
        /// </summary>
        public WebProjectsViewRenderer_OnSelectedProject OnSelectedProject;

        //Data Binding...
        public static readonly BindableProperty UrlFolderCountProperty = BindableProperty.Create("UrlFolderCount", typeof(int), typeof(WebMapView), default(int), BindingMode.TwoWay, null, null, null, null, null);
        public bool PreserveState { get; set; } = false;

        /// <summary>
        /// Base class for preserved state, with an empty OnDestroy hook that a subclass can
        /// override; the view's OnDestroy calls it.
        /// </summary>
        public class WebProjectsState
        {
            public virtual void OnDestroy() { }
        }

        public WebProjectsState PreservedSettingsState { get; set; } = null;

        /// <summary>
        /// Dropping both delegates means that a SaveProjectAsync finishing after teardown finds
        /// OnWebCallback null and skips the page call.
        /// </summary>
        public void OnDestroy()
        {
            if (PreservedSettingsState != null) 
                PreservedSettingsState.OnDestroy();

            OnWebCallback = null;
            OnSelectedProject = null;
        }
        /// <summary>
        /// Wraps UrlFolderCountProperty, which is registered with a two-way binding mode.
        /// </summary>
        public int UrlFolderCount
        {
            get => (int)GetValue(UrlFolderCountProperty);
            set => SetValue(UrlFolderCountProperty, value);
        }
        /// <summary>
        /// Returns {"projects":[...]}. Local mode without bTemplate lists local projects as {id,
        /// name, proj_date}. Every other case, including a template request in local mode, adds
        /// "acl" and puts the GetMaps array under "projects". Returns null when an exception is
        /// caught.
        /// </summary>
        public JSONObject buildList(bool bTemplate)
        {
            try
            {
                AppSettings oConfig = App.get().getAppSettings();
                AppData dm = AppData.get();
                ProjectReader oReader = dm.getProjectReader();

                JSONObject oList = new JSONObject();
                JSONArray aList = new JSONArray();
                oList.Put("projects", aList);

                if (dm.isLocalMode() && !bTemplate)
                {
                    //building from local...
                    List<ProjectDataLocal> aData = oReader.getLocalProjectList();
                    for (int i = 0; i < aData.Count; i++)
                    {
                        ProjectDataLocal p = aData[i];
                        JSONObject oProj = new JSONObject();
                        oProj.Put("id", p.m_szID);
                        oProj.Put("name", p.m_szName);
                        oProj.Put("proj_date", p.m_szProjectDate);
                        aList.Put(oProj);
                    }
                }
                else
                {
                    //building from aws...
                    oList.Put("acl", dm.GetMapsAcl());
                    JSONArray oMaps = AppData.get().GetMaps();
                    oList.Put("projects", oMaps);
                }
                return oList;
            }
            catch (Exception e)
            {
                App.e("WebProjectsView.buildList", e);
            }
            return null;
        }
        /// <summary>
        /// Reads name, description, proj_date, template and data_dict from the page JSON, resolves
        /// the template and data dictionary, logs an analytics event and starts a PROJ_NEW task.
        /// The page callback gets the new ID quoted by JSONTokener.quoteStr. Because OnSaved runs
        /// only on success, the page gets no call when the task fails.
        /// </summary>
        public void onNewProject(string szJSON, string szCallback)
        {
            try
            {
                JSONTokener oToker = new JSONTokener(szJSON);
                JSONObject oData = (JSONObject)oToker.NextValue();

                string szName = JsonUtils.getString(oData, "name");
                string szDesc = JsonUtils.getString(oData, "description");
                string szDate = JsonUtils.getString(oData, "proj_date");
                string szTemplate = JsonUtils.getString(oData, "template");
                string szDataDict = JsonUtils.getString(oData, "data_dict");

                ProjectData oTemplate = null;
                ProjectData oDataDict = null;

                //Get Template Project Data...
                AppData dm = AppData.get();
                ProjectReader oReader = dm.getProjectReader();

                // In AWS mode no template is looked up: the data dictionary is a stub ProjectData
                // that carries only the UUID from data_dict, which is what the AWS create path
                // reads.
                if (dm.isAWS())
                {
                    oDataDict = new ProjectData();
                    oDataDict.m_bAWS = true;
                    oDataDict.m_szUUID = szDataDict;
                }
                else
                {
                    //Get Template Project...
                    List<ProjectData> aProjects = oReader.getProjectList();
                    // Template IDs match exactly through CompareTo; when nothing matches,
                    // oTemplate stays null.
                    for (int i = 0; i < aProjects.Count; i++)
                    {
                        if (aProjects[i].m_szID.CompareTo(szTemplate) == 0)
                        {
                            oTemplate = aProjects[i];
                            break;
                        }
                    }

                    //Get Data Dict Project...
                    List<ProjectDataLocal> aLocalProjs = oReader.getLocalProjectList();
                    for (int i = 0; i < aLocalProjs.Count; i++)
                    {
                        if (aLocalProjs[i].m_szID.CompareTo(szDataDict) == 0)
                        {
                            // A ProjectDataLocal is stored in a ProjectData variable here, so it
                            // derives from ProjectData.
                            oDataDict = aLocalProjs[i];
                            break;
                        }
                    }
                }

                // The event is logged before the task starts, so it is recorded even when the save
                // later fails.
                AnalyticsManager.get()
                    .logEvent(
                            AnalyticsManager.AppEvents.EVENT_CREATE_PROJECT,
                            AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE,
                            AnalyticsManager.get().getLicenseParamValue()
                        );

                SaveProjectAsync oTask = new SaveProjectAsync(SaveProjectAsync.PROJ_NEW, "", szName, szDesc, szDate, oTemplate, oDataDict,
                    (string szNewID, bool bOK) =>
                    {
                        try
                        {
                            //Build Template Callback...
                            if (OnWebCallback != null)
                                OnWebCallback(szCallback + "(" + JSONTokener.quoteStr(szNewID) + ");");
                        }
                        catch (Exception e)
                        {
                            App.e("WebProjectsView.onNewProject", e);
                        }
                    }
                );
                oTask.Execute();
            }
            catch (Exception e)
            {
                App.e("WebProjectsView.onNewProject", e);
            }
        }
        /// <summary>
        /// AWS mode replaces "id" with "uuid" because the AWS edit path of SaveProjectAsync treats
        /// m_szID as the project UUID. On success the page callback is called with no arguments.
        /// </summary>
        public void onEditProject(string szJSON, string szCallback)
        {
            try
            {
                JSONTokener oToker = new JSONTokener(szJSON);
                JSONObject oData = (JSONObject)oToker.NextValue();

                string szID = JsonUtils.getString(oData, "id");
                string szName = JsonUtils.getString(oData, "name");
                string szDesc = JsonUtils.getString(oData, "description");
                string szDate = JsonUtils.getString(oData, "proj_date");

                if(AppData.get().isAWS())
                {
                    szID = JsonUtils.getString(oData, "uuid");
                }

                SaveProjectAsync oTask = new SaveProjectAsync(SaveProjectAsync.PROJ_EDIT, szID, szName, szDesc, szDate, null, null,
                    (string szNewID, bool bOK) =>
                    {
                        try
                        {
                            //Build Template Callback...
                            if (OnWebCallback != null)
                                OnWebCallback(szCallback + "( );");
                        }
                        catch (Exception e)
                        {
                            App.e("WebProjectsView.onEditProject", e);
                        }
                    }
                );
                oTask.Execute();
            }
            catch (Exception e)
            {
                App.e("WebProjectsView.onEditProject", e);
            }
        }
        /// <summary>
        /// Deletes by "id", or by "uuid" in AWS mode, with empty name, description and date. On
        /// success the page callback is called with no arguments.
        /// </summary>
        public void onDeleteProject(string szJSON, string szCallback)
        {
            try
            {
                JSONTokener oToker = new JSONTokener(szJSON);
                JSONObject oData = (JSONObject)oToker.NextValue();

                string szID = JsonUtils.getString(oData, "id");

                if (AppData.get().isAWS())
                {
                    szID = JsonUtils.getString(oData, "uuid");
                }

                SaveProjectAsync oTask = new SaveProjectAsync(
                    SaveProjectAsync.PROJ_DELETE,
                    szID,
                    "",
                    "",
                    "",
                    null,
                    null,
                    (string szNewID, bool bOK) =>
                    {
                        try
                        {
                            //Build Template Callback...
                            if (OnWebCallback != null)
                                OnWebCallback(szCallback + "( );");
                        }
                        catch (Exception e)
                        {
                            App.e("WebProjectsView.onDeleteProject", e);
                        }
                    }
                );
                oTask.Execute();
            }
            catch (Exception e)
            {
                App.e("WebProjectsView.onDeleteProject", e);
            }
        }
        /// <summary>
        /// Looks the ID up among local projects in local mode and among server projects otherwise.
        /// An unknown ID returns without calling OnSelectedProject.
        /// </summary>
        public void OnSelectProject(string szID)
        {
            try
            {
                AppData dm = AppData.get();
                ProjectReader oReader = dm.getProjectReader();

                ProjectData oProject = null;

                if (dm.isLocalMode())
                {
                    List<ProjectDataLocal> aProjs = oReader.getLocalProjectList();
                    for (int i = 0; i < aProjs.Count; i++)
                    {
                        ProjectDataLocal oProj = aProjs[i];
                        if (oProj.m_szID.CompareTo(szID) == 0)
                        {
                            oProject = oProj;
                            break;
                        }
                    }
                }
                else
                {
                    List<ProjectData> aProjects = oReader.getProjectList();
                    for (int i = 0; i < aProjects.Count; i++)
                    {
                        ProjectData oProj = aProjects[i];
                        if (oProj.m_szID.CompareTo(szID) == 0)
                        {
                            oProject = oProj;
                            break;
                        }
                    }
                }

                if (oProject == null) return;

                if (OnSelectedProject != null)
                    OnSelectedProject(oProject);
            }
            catch (Exception e)
            {
                App.e("WebProjectsView.OnSelectProject", e);
            }
        }
        /// <summary>
        /// Counts nested page dialogs so the modal background is shown only on the first open. For
        /// example, open, open, close leaves the count at 1 and the background up, and the next
        /// close hides it.
        /// </summary>
        public void onOpenDlg()
        {
            m_nDialogCount++;
            if (m_nDialogCount == 1)
            {
                ModalBg.Show();
            }
        }
        public void onCloseDlg()
        {
            m_nDialogCount--;
            if (m_nDialogCount < 1)
            {
                ModalBg.Hide();
            }
        }

        /// <summary>
        /// Maps the exact, case-sensitive names ERROR, NORMAL, SUCCESS and NOTIFY to App sound
        /// constants; any other string plays nothing.
        /// </summary>
        public void playSound(string szSound)
        {
            try
            {
                if ("ERROR".Equals(szSound))
                {
                    App.PlaySound(App.SOUND_ERROR);
                }
                else if ("NORMAL".Equals(szSound))
                {
                    App.PlaySound(App.SOUND_NORMAL);
                }
                else if ("SUCCESS".Equals(szSound))
                {
                    App.PlaySound(App.SOUND_SUCCESS);
                }
                else if ("NOTIFY".Equals(szSound))
                {
                    App.PlaySound(App.SOUND_NOTIFY);
                }
            }
            catch (Exception e)
            {
                App.e("JSBridge.playSound", e);
            }
        }
    }

    /// <summary>
    /// A single task handles create, edit and delete, chosen by m_nType and run against AWS or the
    /// local project database.
    /// </summary>
    public class SaveProjectAsync : utils.AsyncTask
    {

        protected ProgressDlg m_oProgDlg;

        public const int PROJ_NEW = 0;
        public const int PROJ_EDIT = 1;
        public const int PROJ_DELETE = 2;

        protected int m_nType = PROJ_NEW;
        /// <summary>
        /// For edit and delete this is the input ID, which is the UUID in AWS mode. For new
        /// projects RunInBackground sets it, and it is passed to OnSaved.
        /// </summary>
        protected string m_szID;
        protected string m_szName;
        protected string m_szDesc;
        protected string m_szDate;
        /// <summary>
        /// Read only by the local create path, where its m_szID names the template database.
        /// </summary>
        protected ProjectData m_oTemplate;
        /// <summary>
        /// AWS create reads its m_szUUID; local create reads its m_szID, or passes null when it is
        /// absent.
        /// </summary>
        protected ProjectData m_oDataDictionary;
        /// <summary>
        /// Called only on success, so failures reach the user only through the sound and toast.
        /// </summary>
        protected SaveProjectAsync_OnSaved OnSaved;

        public delegate void SaveProjectAsync_OnSaved(string szID, bool bOK);

        public SaveProjectAsync(
            int nType,
            string szID,
            string szName,
            string szDesc,
            string szDate,
            ProjectData oTemplate,
            ProjectData oDataDictionary,
            SaveProjectAsync_OnSaved onSaved
            )
        {
            m_nType = nType;
            m_szID = szID;
            m_szName = szName;
            m_szDesc = szDesc;
            m_szDate = szDate;
            m_oTemplate = oTemplate;
            m_oDataDictionary = oDataDictionary;
            OnSaved = onSaved;
        }

        /// <summary>
        /// The title is "Building Project" for PROJ_NEW and "Saving Project" for edit and delete.
        /// </summary>
        protected override void OnPreExecute()
        {
            try
            {
                m_oProgDlg = new ProgressDlg();
                m_oProgDlg.Show(m_nType == PROJ_NEW ? "Building Project" : "Saving Project");
            }
            catch (Exception e)
            {
                App.e("SaveProjectAsync.doInBackground", e);
            }
        }
        /// <summary>
        /// Replaces each space with an underscore, so "Site Survey A" becomes "Site_Survey_A"; the
        /// AWS paths send this form of the name.
        /// </summary>
        public static string ToProjectID(string szProjName)
        {
            return szProjName.Replace(' ', '_');
        }
        protected override bool RunInBackground()
        {
            try
            {
                AppData dm = AppData.get();
                if (dm.isAWS())
                {
                    if (m_nType == PROJ_NEW)
                    {
                        // The workspace is created first and then the project with a fresh global
                        // UUID. After reloadMaps, the reloaded list is searched by that UUID to
                        // learn the project's m_szID. If no entry matches, m_szID keeps the ""
                        // that onNewProject passed.
                        string szUuid = UidUtils.globalUid();
                        string szName = ToProjectID(m_szName);

                        if (dm.NewWorkspace(szName) == null)
                            return false;

                        if (dm.NewProject(szUuid, szName, m_szDesc, m_oDataDictionary.m_szUUID) == null)
                            return false;

                        //would be nice to not have to reload the whole thing
                        dm.reloadMaps();

                        List<ProjectData> aa = dm.getProjectReader().getProjectList();
                        for (int i = 0; i < aa.Count; i++)
                        {
                            if (aa[i].m_szUUID == szUuid)
                            {
                                m_szID = aa[i].m_szID;
                                break;
                            }
                        }
                    }
                    else if (m_nType == PROJ_EDIT)
                    {
                        // AWS edits send the UUID, the underscored name and the description; the
                        // date is not sent.
                        string szUuid = m_szID;
                        string szName = ToProjectID(m_szName);

                        if (dm.UpdateProject(szUuid, szName, m_szDesc) == null)
                            return false;

                        dm.reloadMaps();
                    }
                    else if (m_nType == PROJ_DELETE)
                    {
                        string szUuid = m_szID;

                        // Only DeleteProject's result decides success here.
                        dm.DeleteWorkspace(szUuid);
                        if (dm.DeleteProject(szUuid) == null)
                            return false;

                        dm.reloadMaps();
                    }
                }
                else
                {
                    //Local...
                    LocalProjectDB oDB = dm.getLocalProjectDB();
                    // Local edits find the project by ID and store only the name and date; an ID
                    // that is not found fails the task.
                    if (m_nType == PROJ_EDIT)
                    {
                        ProjectDataLocal oProject = null;
                        List<ProjectDataLocal> aProjects = oDB.Select();
                        for (int i = 0; i < aProjects.Count; i++)
                        {
                            if (aProjects[i].m_szID.CompareTo(m_szID) == 0)
                            {
                                oProject = aProjects[i];
                                break;
                            }
                        }
                        if (oProject == null) return false;

                        oProject.m_szName = m_szName;
                        oProject.m_szProjectDate = m_szDate;
                        
                        // Any row count other than exactly 1 counts as a failure.
                        if (oDB.Update(oProject) != 1) 
                            return false;
                    }
                    else if (m_nType == PROJ_DELETE)
                    {
                        ProjectDataLocal oProject = null;
                        List<ProjectDataLocal> aProjects = oDB.Select();
                        for (int i = 0; i < aProjects.Count; i++)
                        {
                            if (aProjects[i].m_szID.CompareTo(m_szID) == 0)
                            {
                                oProject = aProjects[i];
                                break;
                            }
                        }

                        if (oProject == null) return false;

                        if (!oDB.deleteProject(oProject)) 
                            return false;
                    }
                    else if (m_nType == PROJ_NEW)
                    {
                        //Create new Local Project...
                        m_szID = oDB.getNewProjectID(m_szName);
                        ProjectDataLocal oProject = new ProjectDataLocal();
                        oProject.m_szID = m_szID;
                        oProject.m_szName = m_szName;
                        oProject.m_szProjectDate = m_szDate;
                        string szFormProjectID = m_oDataDictionary == null ? null : m_oDataDictionary.m_szID;
                        // m_oTemplate must be non-null here; when onNewProject found no matching
                        // template it stays null, and the resulting exception is caught below as a
                        // failure.
                        if (!oDB.createProject(m_oTemplate.m_szID, szFormProjectID, oProject))
                            return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                App.e("SaveProjectAsync.RunInBackground", e);
            }
            return false;
        }
        /// <summary>
        /// Success passes m_szID to OnSaved. Failure plays sound 1 and shows a toast whose text
        /// depends on whether a project was being built or saved.
        /// </summary>
        protected override void OnPostExecute(bool bResult)
        {
            try
            {
                if (m_oProgDlg != null)
                    m_oProgDlg.Hide();
                m_oProgDlg = null;

                if (bResult)
                {
                    OnSaved(m_szID, bResult);
                }
                else
                {
                    App.PlaySound(1);
                    Toast.Show(m_nType == PROJ_NEW ? "Building Project Failed" : "Saving Project Failed");
                }
            }
            catch (Exception e)
            {
                App.e("SaveProjectAsync.OnPostExecute", e);
            }
        }
    }
}
