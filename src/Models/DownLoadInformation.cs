/*
 * Plain holder of a file name and its total, failed and successful counts.
 */
namespace Ava6627DFU.Models;

public class DownLoadInformation
{
    public string FileName { get; set; } = string.Empty;
    public int TotalQty { get; set; } = 0;
    public int FailedQty { get; set; } = 0;
    public int SuccessedQty { get; set; } = 0;
}
