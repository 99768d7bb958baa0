using System;
#pragma warning disable 649
namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// The values are fixed in code and are not read from the native library.
    /// </summary>
    public sealed class Version
    {
        /// <summary>
        /// Major version number.
        /// </summary>
        public static int Major => 7;
        /// <summary>
        /// Minor version number.
        /// </summary>
        public static int Minor => 9;
        /// <summary>
        /// Maintenance version number.
        /// </summary>
        public static int Maintenance => 1;
        /// <summary>
        /// Development version suffix.
        /// </summary>
        public static string Development => "";
    }
}
