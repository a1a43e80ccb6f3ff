namespace Ava6627DFU.Models;

public class CFunction
{
    public static string FormatFileSize(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        int order = 0;
        double size = bytes;
        // Stops at TB; e.g. 5242880 bytes gives "5 MB" and 1572864 bytes "1.5 MB".
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }
}
