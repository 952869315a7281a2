/*
 * One advertised update. ParsedVersion normalizes the version string on each read, and a file name
 * containing "Setup", in any case, marks an installer.
 */
namespace SelroNix.Ui;

/// The update a server advertises: its file, version, download address, size and checksum.
public sealed record UpdateRelease(string FileName, string Version, string Url, long SizeBytes, string? Sha256)
{
    public System.Version ParsedVersion => Updates.Normalize(System.Version.Parse(Version));

    public bool IsInstaller => FileName.Contains("Setup", StringComparison.OrdinalIgnoreCase);
}
