/*
 * What an explorer item is on disk, as the explorer view tells them apart.
 */
namespace ExplorerUserControl
{
    public enum FileType
    {
        File,
        Folder,
        Drive
    }
}
