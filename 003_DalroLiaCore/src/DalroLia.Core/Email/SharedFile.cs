namespace DalroLia.Core.Email;

/// <summary>
/// File reads for local deliveries and delivery artifacts, opened with a permissive
/// FileShare. Temp files may live in a cloud-synced folder (OneDrive/iCloud/Dropbox)
/// that holds the file open while syncing; a plain File.ReadAllBytes/File.Copy then
/// fails with an IOException.
/// </summary>
public static class SharedFile
{
    /// <summary>Opens an existing file for reading while allowing others to read,
    /// write and delete it, so a sync client holding it open doesn't block us.</summary>
    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 81920, useAsync: true);

    public static byte[] ReadAllBytes(string path)
    {
        using var input = OpenRead(path);
        // Presizes the buffer to the file length so CopyTo doesn't have to regrow it; the clamp
        // keeps the cast within MemoryStream's int capacity.
        using var content = new MemoryStream(input.CanSeek ? (int)Math.Min(input.Length, int.MaxValue) : 0);
        input.CopyTo(content);
        return content.ToArray();
    }

    public static void Copy(string source, string destination, bool overwrite = true)
    {
        using var input = OpenRead(source);
        // With overwrite false, CreateNew throws an IOException if the destination exists. The
        // destination is opened exclusively while it is written.
        using var output = new FileStream(
            destination, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }

    public static async Task CopyAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        await using var input = OpenRead(source);
        // Always overwrites the destination, unlike Copy, which lets the caller choose.
        await using var output = new FileStream(
            destination, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 81920, useAsync: true);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }
}
