/*
 * Plain data holder for an update's version, release notes and download URL.
 */
namespace RenlaTor.Models
{
    public class VersionInfo
    {
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public string DownloadUrl { get; set; }
    }
}
