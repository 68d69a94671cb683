// Placeholder for the embedded addon package, which the source does not hold.
// GetText() gives no package: the embedded fallback fails its hash check, and the server's package is the one that installs.
static class PackageData
{
    public static string GetText()
    {
        return "";
    }
}
