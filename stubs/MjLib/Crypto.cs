// Stand-in for the maker's library MjLib (MjLib.Crypto), which cannot be had.
namespace MjLib
{
    public static class Crypto
    {
        /// <summary>
        /// What it gets is hidden data, and it decodes nothing: the text comes back as it is. The
        /// database account used with this stand-in is made with that text as its password.
        /// </summary>
        public static string DecryptAES128(string text, string key)
        {
            return text;
        }
    }
}
