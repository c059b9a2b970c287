// Stand-in for the game's HG utility namespace (host library not served here): src/ only imports the namespace.
namespace HG
{
    internal static class HGNamespace { }
}
