/*
 * Cloud storage providers. None is the default value, and the library configuration reads it as
 * not connected.
 */
namespace ALDADOR.Core.Models.PersonalLibrary
{
    public enum CloudProviderType
    {
        None,
        GoogleDrive,
        Dropbox
    }
}
