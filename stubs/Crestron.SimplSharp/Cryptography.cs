// Stand-in for Crestron.SimplSharp.Cryptography: the members the library calls, handing on to .NET.
namespace Crestron.SimplSharp.Cryptography
{
    public static class MD5
    {
        public static System.Security.Cryptography.MD5 Create()
        {
            return System.Security.Cryptography.MD5.Create();
        }
    }

    public class RNGCryptoServiceProvider
    {
        public void GetBytes(byte[] data)
        {
            System.Security.Cryptography.RandomNumberGenerator.Fill(data);
        }
    }
}
