/*
 * Shows notifications in a WebSearchView under an action bar, with a footer strip below. While
 * resumed, the page is a status listener and compares the unread count from the notification
 * database with its own stored count. The first resume adds the list and footer. Later resumes
 * forward to the view and report any change in the count. Choosing "map it" in the view swaps back
 * to the calling page with the layer and feature ids. Closing first lets the view finish, then
 * pops with a result.
 */
using System;
using Xamarin.Forms;
using PointManVS.auth;
using PointManVS.ui;
using PointManVS.utils;
using PointManVS.db;

namespace PointManVS
{
	public class NotifyPageArgs : SearchPageArgs
	{

		public NotifyPageArgs()
		{

		}
	}

	/// <summary>
	/// ActiveNotify holds the page itself after "map it" and null after a close; the base result
	/// always gets null as its second argument.
	/// </summary>
	public class NotifyPageResult : SearchPageResult
	{
		public NotifyPage ActiveNotify { get; set; }

		public NotifyPageResult(NotifyPageArgs oData, NotifyPage oActiveNotify, BasePageResult.PageResult oResult) : base(oData, null, oResult) {
			ActiveNotify = oActiveNotify;
		}
	}

	public class NotifyPage : BasePage, App.IGetStatusListener
	{
		protected WebSearchView m_oWebSearchView;

		protected App m_oApp;
		protected NotifyPageArgs m_oArgs;

		protected bool m_bLoaded;

		protected StackLayout m_oPage;
		protected StackLayoutEx m_oFooter;


		protected ScrollView m_oSoftKeyboard;
		protected int m_nUnreadNotifications;


		/// <summary>
		/// BuildLayout reads m_oArgs.m_oProject, so a null oArgs ends in the catch below with
		/// Content unset.
		/// </summary>
		public NotifyPage(App oApp, NotifyPageArgs oArgs)
		{
			try {
				m_oApp = oApp;
				m_oArgs = oArgs;
				RelativeLayout oLayout = BuildLayout();

				Padding = new Thickness(0, GetStatusPadding(), 0, 0);

				Content = oLayout;

			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.NotifyPage", oErr);
			}
		}

		public RelativeLayout BuildLayout()
		{
			try {

				// Created here, but only added to the page in OnLoadComplete.
				m_oWebSearchView = new WebSearchView()
				{
					Args = m_oArgs,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Project = m_oArgs.m_oProject,
					PreserveState = true,
					NotifyMode = true,
					OnSendMapIt = this.OnSendMapIt
				};


				ButtonEx oCloseBtn = new ButtonEx()
				{
					Text = App.r("menu_close")
				};
				oCloseBtn.Clicked += this.OnCloseButtonClicked;

				ButtonEx oIcon = new ButtonEx()
				{
					ImageRC = "ic_notifications_menu_yellow.png",
					ImagePressedRC = "ic_notifications_menu_yellow.png" 
				};


				StackLayoutEx oActionBar = BuildActionBar(oIcon, App.r("menu_notify"), null, new ButtonEx[] { oCloseBtn });


				m_oPage = new StackLayout() {
					BackgroundColor = Color.FromRgb(86, 86, 86),
					Spacing=1
				};
				m_oPage.Children.Add(oActionBar);

				RelativeLayout oSuperLayout = new RelativeLayout();

				// Same split as the sign-in page: only iOS wraps the content in a ScrollView, and
				// OnResize pads it when it exists.
				if (!App.isIOS())
				{
					oSuperLayout.Children.Add(m_oPage,
					   Constraint.Constant(0),
					   Constraint.Constant(0),
					   Constraint.RelativeToParent((RelativeLayout oParent) => {
						   return oParent.Width;
					   }),
					   Constraint.RelativeToParent((RelativeLayout oParent) => {
						   return oParent.Height;
					   })
					);
				}
				else
				{
					m_oSoftKeyboard = new ScrollView();
					m_oSoftKeyboard.Content = m_oPage;

					oSuperLayout.Children.Add(m_oSoftKeyboard,
					   Constraint.Constant(0),
					   Constraint.Constant(0),
					   Constraint.RelativeToParent((RelativeLayout oParent) => {
						   return oParent.Width;
					   }),
					   Constraint.RelativeToParent((RelativeLayout oParent) => {
						   return oParent.Height;
					   })
					);
				}

				oSuperLayout.BackgroundColor = Color.Black;
				return oSuperLayout;
			}
			catch (Exception oErr) {
				App.e("NotifyPage.BuildLayout", oErr);
			}
			return null;
		}


		/// <summary>
		/// Registers as a listener on each resume, and OnPause removes it. The first resume stores
		/// the count without reporting it. Later resumes report a changed count as manual, so no
		/// sound plays.
		/// </summary>
		public override void OnResume(BasePageResult oPrevPageResult = null)
		{
			try {

				App.get().AddStatusListener(this);

				int nUnreadNotifications = AppData.get().getNotificationDB().CountUnread();

				if (!m_bLoaded) {

					m_nUnreadNotifications = nUnreadNotifications;

					OnLoadComplete(true);
				}
				else {

					if (m_nUnreadNotifications != nUnreadNotifications)
					{
						onNotificationsChanged(nUnreadNotifications, true);
					}
					m_oWebSearchView?.OnResume(oPrevPageResult);
				}
				
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnResume", oErr);
			}
		}
		public override void OnPause()
		{
			try
			{
				App.get().RemoveStatusListener(this);
				OnResize();
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnPause", oErr);
			}
		}
		/// <summary>
		/// Drops the args and their calling-page reference, then lets the view clean up.
		/// </summary>
		public override void OnDestroy()
		{
			try
			{
				if (m_oArgs != null)
				{
					m_oArgs.m_oCallingPage = null;
					m_oArgs = null;
				}				
				m_oWebSearchView?.OnDestroy();
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnDestroy", oErr);
			}
		}

		protected override void OnAppearing()
		{
			try
			{
				base.OnAppearing();
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnAppearing", oErr);
			}
		}
		protected override void OnResize()
		{
			try
			{
				base.OnResize();

				float dFullWidth = GetFullWidth();
				float nPaddingTop = GetStatusPadding();
				float nPaddingLeft = GetLeftPadding();
				float nPaddingRight = GetRightPadding();

				Padding = new Thickness(0, nPaddingTop, 0, 0);

				if (m_oSoftKeyboard != null)
				{
					m_oSoftKeyboard.Padding = new Thickness(nPaddingLeft, 0, nPaddingRight, 0);
				}

				// Sizes are applied only after OnLoadComplete has created m_oFooter. Before that
				// the footer field is null.
				if (m_bLoaded)
				{
					int nHeaderHeight = 51;
					float nFooterPad = GetFooterPadding();

					// Resize our notification list.
					m_oWebSearchView.WidthRequest = dFullWidth - nPaddingLeft - nPaddingRight;
					// The 51-unit action bar is fixed; with height 640, top pad 24 and footer 0,
					// the list gets 565.
					m_oWebSearchView.HeightRequest = m_dHeight - nPaddingTop - nHeaderHeight - nFooterPad;


					// Resize the footer.
					m_oFooter.HeightRequest = nFooterPad;

					m_oPage.ForceLayout();
				}



			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnResize", oErr);
			}

		}

		/// <summary>
		/// With a stored count of 3, an unread count of 5 that is not manual plays sound 4, stores
		/// 5 and notifies the view; 2 would store 2 without sound. The count is stored before the
		/// local-mode return, so it stays current even when the view is not told.
		/// </summary>
		public void onNotificationsChanged(int nUnread, bool bManual)
		{
			try
			{
				bool bReportChange	= (m_nUnreadNotifications != nUnread);
				bool bInterruptMe	= (m_nUnreadNotifications < nUnread);

				if (bReportChange)
				{
					if (bInterruptMe && !bManual)
					{
						App.PlaySound(4);
					}

					m_nUnreadNotifications = nUnread;


					if (AppData.get().isLocalMode())	// don't bring up server notifications in local mode
					{
						return;
					}

					if (m_oWebSearchView != null && m_oWebSearchView.OnNewNotification != null)
					{
						m_oWebSearchView.OnNewNotification();
					}

				}
			}
			catch (Exception oErr)
			{
				App.e("MapPage.onNotificationsChanged", oErr);
			}
		}
		public void onWarnOfflineTime(long n)
		{
		}


		/// <summary>
		/// The list goes above the footer. m_bLoaded is set only after both are added, so a false
		/// result lets the next resume try again.
		/// </summary>
		protected void OnLoadComplete(bool bResult)
		{
			try
			{
				if (bResult)
				{			
					m_oPage.Children.Add(m_oWebSearchView);
					

					float nFooterPad = GetFooterPadding();

					m_oFooter = new StackLayoutEx()
					{
						Padding = new Thickness(0, -1, 0, 0),
						Orientation = StackOrientation.Horizontal,
						HeightRequest = nFooterPad,
						BackgroundColor = Color.FromRgb(10, 57, 95)
					};

					m_oPage.Children.Add(m_oFooter);

					m_bLoaded = true;
				}
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnLoadComplete", oErr);
			}
		}


		/// <summary>
		/// Writes the chosen layer and feature into the args, then swaps to the calling page with a
		/// result that carries this page.
		/// </summary>
		public void OnSendMapIt(string szLayerID, string szFID)
		{
			try
			{
				m_oArgs.m_bMapIt = true;
				m_oArgs.m_szFID = szFID;
				m_oArgs.m_szLayerID = szLayerID;

				NotifyPageResult oPageResult = new NotifyPageResult(m_oArgs, this, BasePageResult.PageResult.OK);
				m_oApp.swap(oPageResult, m_oArgs.m_oCallingPage);
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnSendMapIt", oErr);
			}
		}



		public void OnCloseButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				// The view calls OnCloseComplete when it is done. If the view or its OnClose is
				// null, nothing happens and the page stays open.
				m_oWebSearchView?.OnClose?.Invoke(OnCloseComplete);
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnCloseButtonClicked", oErr);
			}
		}
		public void OnCloseComplete()
		{
			try
			{
				NotifyPageResult oPageResult = new NotifyPageResult(m_oArgs, null, BasePageResult.PageResult.OK);
				m_oApp.pop(oPageResult);
			}
			catch (Exception oErr)
			{
				App.e("NotifyPage.OnCloseComplete", oErr);
			}
		}
		
	}
}
