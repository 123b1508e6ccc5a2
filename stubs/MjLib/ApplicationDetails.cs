// Stand-in for the maker's library MjLib (MjLib.ApplicationDetails), which cannot be had.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MjLib
{
    public static class ApplicationDetails
    {
        /// <summary>The version of the program that asks.</summary>
        public static string ProductVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Assembly.GetCallingAssembly().GetName().Version.ToString(); }
        }
    }
}
