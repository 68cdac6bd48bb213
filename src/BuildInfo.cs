/*
 * Holds the program's version string as a compile-time constant.
 */
namespace Elreza.ShopPC
{
    internal static class BuildInfo
    {
        public const string Version = "1.0.15";
    }
}
