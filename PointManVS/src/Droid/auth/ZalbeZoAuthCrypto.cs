using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using PointManVS.utils;

namespace PointManVS.Droid.auth
{
    /// <summary>
    /// Encrypts the passwords kept in the Android account store. AES-256-CBC with a key made from
    /// the device id, so a stored password only opens on the device that stored it. The text is
    /// Base64 of the random IV followed by the cipher text.
    /// </summary>
    public static class ZalbeZoAuthCrypto
    {
        private const int IV_SIZE = 16;

        private static byte[] getKey()
        {
            using (SHA256 oSha = SHA256.Create())
            {
                return oSha.ComputeHash(Encoding.UTF8.GetBytes("ZalbeZoAuth:" + UidUtils.deviceUid()));
            }
        }

        public static string encrypt(string szPlain)
        {
            using (Aes oAes = Aes.Create())
            {
                oAes.Key = getKey();
                oAes.GenerateIV();
                using (MemoryStream oOut = new MemoryStream())
                {
                    oOut.Write(oAes.IV, 0, IV_SIZE);
                    using (CryptoStream oCrypt = new CryptoStream(oOut, oAes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] aPlain = Encoding.UTF8.GetBytes(szPlain ?? "");
                        oCrypt.Write(aPlain, 0, aPlain.Length);
                    }
                    return Convert.ToBase64String(oOut.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverse of encrypt, for the authenticator and the NTRIP accounts that read a stored
        /// password back.
        /// </summary>
        public static string decrypt(string szEncrypted)
        {
            byte[] aData = Convert.FromBase64String(szEncrypted);
            using (Aes oAes = Aes.Create())
            {
                oAes.Key = getKey();
                byte[] aIV = new byte[IV_SIZE];
                Array.Copy(aData, aIV, IV_SIZE);
                oAes.IV = aIV;
                using (ICryptoTransform oDecryptor = oAes.CreateDecryptor())
                {
                    byte[] aPlain = oDecryptor.TransformFinalBlock(aData, IV_SIZE, aData.Length - IV_SIZE);
                    return Encoding.UTF8.GetString(aPlain);
                }
            }
        }
    }
}
