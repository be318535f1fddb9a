/*
 * Plain results of the cloud drive clients: one entry of a folder listing (for Google Drive the Id
 * is the file id, for Dropbox it is the full path), the tokens and account of a finished sign-in,
 * and the library's root folder on Google Drive.
 */
using System;

namespace ALDADOR.Core.Services.PersonalLibrary
{
    public class CloudDriveItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedTime { get; set; }
    }

    public class CloudTokenResult
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public string AccountEmail { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
    }

    public class CloudFolderResult
    {
        public string FolderId { get; set; } = string.Empty;
        public string WebUrl { get; set; } = string.Empty;
    }
}
