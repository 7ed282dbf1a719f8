/*
 * Holds the product name, namespace prefix and version string as compile-time constants.
 */
namespace BraraTec.Core;

public static class BraraTecVersion
{
    public const string ProductName = "5DO";
    public const string NamespacePrefix = "BraraTec";
    public const string Version = "1.21.3";
}
