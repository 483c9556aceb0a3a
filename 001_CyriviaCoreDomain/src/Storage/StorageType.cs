/*
 * Storage backends numbered 0 to 2; FileSystem is the default value.
 */
namespace Cyrivia.Core.Domain.Storage
{
    public enum StorageType
    {
        FileSystem,
        AzureBlob,
        Cdn
    }
}
