/*
 * Adds Rename to FileInfo, which moves a file to a new name in its own directory or to a full
 * target path through MoveTo.
 */
using System.IO;

namespace System.IO
{
internal static class FileInfoExtensions
{
    public static void Rename(this FileInfo fileInfo, string newName)
    {
        // If newName is rooted, Path.Combine returns it alone, so the file leaves its directory.
        fileInfo.MoveTo(Path.Combine(fileInfo.Directory.FullName, newName));
    }
    public static void Rename(this FileInfo fileInfo, FileInfo fileInfoNew)
    {
        fileInfo.MoveTo(fileInfoNew.FullName);
    }
}

}
