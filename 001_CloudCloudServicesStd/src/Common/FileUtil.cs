using System.IO;

namespace Cloud.CloudServices.Std.Common;

/// <summary>
/// The folder helpers return quietly when the source folder does not exist.
/// </summary>
public static class FileUtil
{
    /// <summary>
    /// Clears all files and subdirectories from the specified folder
    /// </summary>
    /// <param name="folderName">The path to the folder to clear</param>
    public static void ClearFolder(string folderName)
    {
        if (!Directory.Exists(folderName))
            return;

        var directoryInfo = new DirectoryInfo(folderName);
        foreach (var file in directoryInfo.GetFiles())
            file.Delete();
        // Each subfolder is emptied before it is deleted, because DirectoryInfo.Delete without
        // recursion fails on a non-empty folder.
        foreach (var subDirectory in directoryInfo.GetDirectories())
        {
            ClearFolder(subDirectory.FullName);
            subDirectory.Delete();
        }
    }

    /// <summary>
    /// Moves all files and subdirectories from source folder to destination folder
    /// </summary>
    /// <param name="folderName">The source folder path</param>
    /// <param name="destinationFolder">The destination folder path</param>
    public static void MoveFolder(string folderName, string destinationFolder)
    {
        if (!Directory.Exists(folderName))
            return;

        if (!Directory.Exists(destinationFolder))
            Directory.CreateDirectory(destinationFolder);

        var directoryInfo = new DirectoryInfo(folderName);
        // A file whose name already exists at the destination is left in the source rather than
        // overwritten.
        foreach (var file in directoryInfo.GetFiles())
        {
            var fullName = Path.Combine(destinationFolder, file.Name);
            if (!File.Exists(fullName))
                file.MoveTo(fullName);
        }

        // Each subfolder moves into a subfolder of the same name, which keeps the tree shape, as
        // CopyFolderTree does. Emptied source folders are not deleted.
        foreach (var subDirectory in directoryInfo.GetDirectories())
            MoveFolder(subDirectory.FullName, Path.Combine(destinationFolder, subDirectory.Name));
    }

    /// <summary>
    /// Recursively copies all files and subdirectories from source folder to destination folder
    /// </summary>
    /// <param name="folderName">The source folder path</param>
    /// <param name="destinationFolder">The destination folder path</param>
    public static void CopyFolderTree(string folderName, string destinationFolder)
    {
        if (!Directory.Exists(folderName))
            return;

        if (!Directory.Exists(destinationFolder))
            Directory.CreateDirectory(destinationFolder);

        var directoryInfo = new DirectoryInfo(folderName);
        foreach (var file in directoryInfo.GetFiles())
        {
            var fullName = Path.Combine(destinationFolder, file.Name);
            // Existing destination files are kept, so copying again only adds files that are
            // missing.
            if (!File.Exists(fullName))
                file.CopyTo(fullName);
        }

        foreach (var subDirectory in directoryInfo.GetDirectories())
        {
            var folder = Path.Combine(destinationFolder, subDirectory.Name);
            // Each subfolder is recreated at the destination, which keeps the tree shape.
            Directory.CreateDirectory(folder);
            CopyFolderTree(subDirectory.FullName, folder);
        }
    }
}
