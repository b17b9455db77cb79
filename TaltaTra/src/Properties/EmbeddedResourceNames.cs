/*
 * Holds an internal static class that declares no members.
 */
namespace TaltaTra.Properties;

internal static class EmbeddedResourceNames
{
}
