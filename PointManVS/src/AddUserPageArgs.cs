/*
 * Carries two flags into the add-user page: whether this is the first account and whether the user
 * already has a local account; both default to false.
 */
using Xamarin.Forms;
using Xamarin.Essentials;


namespace PointManVS
{
    //****************************
    // Args for Add user page.
    //****************************
    public class AddUserPageArgs
    {
        //****************************
        // Args
        //****************************
        public bool m_bIsFirstAccount = false;
        public bool m_bUserHasLocalAccount = false;
    }
}
