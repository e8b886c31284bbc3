namespace Agent.Common.Helpers;

/// <summary>
///     File System access helper.
/// </summary>
public static class FileSystemAccessHelper
{
    /// <summary>
    ///     Check whether the directory is writable.
    /// </summary>
    /// <param name="dirPath">Directory path.</param>
    /// <returns>Is directory writable.</returns>
    public static bool CheckIfDirectoryWritable(string dirPath)
    {
        // Any failure while creating the directory or the probe file counts as not writable.
        try
        {
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            
            // create file & delete it
            using var fs = File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1,  FileOptions.DeleteOnClose);

            // DeleteOnClose removes the probe file when the stream is disposed, so the check
            // leaves only the directory behind.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
