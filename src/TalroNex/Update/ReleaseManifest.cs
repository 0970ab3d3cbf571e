/*
 * Plain data records for a release manifest with per-file size and SHA-256 entries, plus a journal
 * pairing previous and next manifests.
 */
namespace TalroNex.Update
{
    public sealed class ReleaseFile { public string path; public long bytes; public string sha256; }
    public sealed class ReleaseManifest { public int schema; public string product; public string version; public string entryPoint; public ReleaseFile[] files; }
    public sealed class Journal { public ReleaseManifest previous; public ReleaseManifest next; public string phase; }
}
