namespace PointManVS.model
{
    /// <summary>
    /// UserAccount stores the relevant information for the local user account
    /// </summary>
    public class UserAccount
    {
        /// <summary>
        /// The name starts empty, but the password stays null until it is set.
        /// </summary>
        public string m_szName = "";
        public string m_szPwd;

        public UserAccount()
        {
        }
    }
}
