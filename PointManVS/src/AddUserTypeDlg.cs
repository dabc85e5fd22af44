/*
 * Presents a two-option dialog for choosing which kind of user account to add: a new stand-alone
 * local user or an existing shared user. Init builds two circle-image buttons with labels. The two
 * click handlers act as a radio pair, swapping the images and recording the choice in the public
 * m_nOpt. The constructor scans the existing accounts and, if one maps to the server name "Local",
 * forces the second option and greys out the first.
 */
using System;
using Xamarin.Forms;
using PointManVS.ui;
using PointManVS.auth;
using PointManVS.utils;
using PointManVS.model;

namespace PointManVS
{
    public class AddUserTypeDlg : AppDlg
    {
        /// <summary>
        /// Values stored in m_nOpt: 1 selects the local option and 2 the shared option.
        /// </summary>
        public const int    OPT_LOCAL = 1;
        public const int    OPT_TE    = 2;

        /// <summary>
        /// Starts as OPT_LOCAL, which matches the filled circle image that Init gives the first
        /// button and the off image it gives the second.
        /// </summary>
        public int          m_nOpt = OPT_LOCAL;

        protected ButtonEx  m_oOpt1;
        protected ButtonEx  m_oOpt2;

        protected Label     m_oOpt1Text;
        /// <summary>
        /// Set by the constructor when any existing account's server name compares equal to
        /// "Local".
        /// </summary>
        protected bool      m_bHasLocal = false;

        /// <summary>
        /// When m_bHasLocal becomes true, m_oOpt1 and m_oOpt1Text must already exist, because the
        /// lines below set their properties; Init is what creates them.
        /// </summary>
        public AddUserTypeDlg(ListHash<UserAccount> aAccounts) : base("", "")
        {
            // The loop stops at the first match, and an empty list leaves m_bHasLocal false with
            // both options enabled.
            for(int i=0; i<aAccounts.size(); i++)
            {
                // Each account name is passed through ZalbeZoAuthData.getServerName, and an empty
                // result can never count as "Local".
                string szServerName = ZalbeZoAuthData.getServerName(aAccounts.get(i).m_szName);
                if(szServerName.Length > 0 && szServerName.CompareTo("Local") == 0)
                {
                    m_bHasLocal = true;
                    break;
                }
            }

            // A local user already exists, so only the shared user option is allowed
            if(m_bHasLocal)
            {
                // The handler ignores its sender and arguments, so nulls are passed; this sets
                // m_nOpt to OPT_TE and swaps the circle images before the first button is
                // disabled.
                OnOpt2Clicked(null, null);
                m_oOpt1.IsEnabled   = false;
                // Half opacity marks the first choice's label as unavailable, to match the
                // disabled button.
                m_oOpt1Text.Opacity = 0.5;
            }
        }

        /// <summary>
        /// The parameters are ignored: base.Init always receives the fixed title and the content
        /// built here. If building throws, the exception is logged under the tag
        /// AddUserTypeDlg.Show and base.Init is skipped.
        /// </summary>
        public override void Init(string szTitle, string szText, View oView)
        {
            try
            {
                //---- Option 1
                m_oOpt1                 = new ButtonEx
                {
                    BackgroundColor = Color.Transparent,
                    Text            = " ",
                    HeightRequest   = 26,
                    WidthRequest    = 26,
                    ImageRC         = "btn_opt_circle.png",
                    VerticalOptions = LayoutOptions.Start
                };
                m_oOpt1.Clicked += OnOpt1Clicked;

                m_oOpt1Text             = new Label
                {
                    Text                = "Create new local user for stand alone use",
                    TextColor           = Color.FromHex("#000000"),
                    FontSize            = 14,
                    HorizontalOptions   = LayoutOptions.StartAndExpand,
                    VerticalOptions     = LayoutOptions.Center,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
                };

                StackLayoutEx oOpt1Layout = new StackLayoutEx
                {
                    Padding             = new Thickness(0, 5, 0, 0),
                    Spacing             = 7,
                    Children            = { m_oOpt1, m_oOpt1Text },
                    Orientation         = StackOrientation.Horizontal
                };

                //---- Option 2
                m_oOpt2                 = new ButtonEx
                {
                    BackgroundColor     = Color.Transparent,
                    Text                = " ",
                    HeightRequest       = 26,
                    WidthRequest        = 26,
                    ImageRC             = "btn_opt_circle_off.png",
                    VerticalOptions     = LayoutOptions.Start
                };
                m_oOpt2.Clicked += OnOpt2Clicked;

                Label oOpt2Text         = new Label
                {
                    Text                ="Add existing Transparent Earth user for sharing company data",
                    TextColor           = Color.FromHex("#000000"),
                    FontSize            = 14,
                    HorizontalOptions   = LayoutOptions.StartAndExpand,
                    VerticalOptions     = LayoutOptions.Center,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
                };

                StackLayoutEx oOpt2Layout = new StackLayoutEx
                {
                    Padding             = new Thickness(0, 5, 0, 0),
                    Spacing             = 7,
                    Children            = { m_oOpt2, oOpt2Text },
                    Orientation         = StackOrientation.Horizontal
                };

                //---- Main Content
                StackLayoutEx oContent  = new StackLayoutEx
                {
                    WidthRequest        = 290,
                    Padding             = new Thickness(0, 0, 0, 35),
                    Spacing             = 10,
                    Children            = { oOpt1Layout, oOpt2Layout },
                    Orientation         = StackOrientation.Vertical
                };
                oContent.ForceLayout();

                base.Init("Add User Type", null, oContent);
            }
            catch (Exception e)
            {
                App.e("AddUserTypeDlg.Show", e);
            }
        }

        public void OnOpt1Clicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // The guard makes a repeat click on the selected option do nothing. Otherwise the
                // filled circle moves to button 1 and the off circle to button 2, so only one
                // option ever appears selected.
                if (m_nOpt != OPT_LOCAL)
                {
                    m_oOpt1.ImageRC = "btn_opt_circle.png";
                    m_oOpt2.ImageRC = "btn_opt_circle_off.png";
                    m_nOpt = OPT_LOCAL;
                }
            }
            catch (Exception e)
            {
                App.e("AddUserTypeDlg.OnOpt1Clicked", e);
            }
        }

        public void OnOpt2Clicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // This mirrors OnOpt1Clicked: with m_nOpt at 1, a click turns button 1 off, fills
                // button 2 and sets m_nOpt to 2, and a second click changes nothing.
                if(m_nOpt != OPT_TE)
                {
                    m_oOpt1.ImageRC = "btn_opt_circle_off.png";
                    m_oOpt2.ImageRC = "btn_opt_circle.png";
                    m_nOpt = OPT_TE;
                }
            }
            catch (Exception e)
            {
                App.e("AddUserTypeDlg.OnOpt2Clicked", e);
            }
        }
    }
}
