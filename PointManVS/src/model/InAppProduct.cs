/*
 * Holds one purchasable product's ID, name, description and local price text, all starting empty.
 */
namespace PointManVS.model
{
    public class InAppProduct
    {
        public string m_szID        = "";
        public string m_szName      = "";
        public string m_szDesc      = "";
        public string m_szPriceLocal= "";
    }
}
