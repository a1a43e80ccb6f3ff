/*
 * Reads a board memory region into the file entry that a debug Read button names. The button's Tag
 * is matched against the view model's DownloadFiles entries, and the work runs on a thread-pool
 * task while the UI is locked. Entries named MBR, APP, USER, NOR Flash or RAM may first initialise
 * external or internal flash according to their type. CFG and EFUSE entries get a default address
 * and length when those are zero. ReadFilesEx then does each transfer. Interval is a closed uint
 * range with an overlap test.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;

namespace Ava6627DFU;

public partial class UcDebug : UserControl
{
    /// <summary>
    /// Closed range whose equality and hash use only Start and End, so two intervals with different
    /// names compare equal.
    /// </summary>
    public readonly struct Interval : IEquatable<Interval>
    {
        public uint Start { get; }
        public uint End { get; }
        public string Name { get; }

        public Interval(uint start, uint end, string name)
        {
            // Start equal to End is accepted and gives a one-value interval.
            if (start > end)
                throw new ArgumentException("Start cannot be greater than end.");

            Start = start;
            End = end;
            Name = name;
        }

        public bool OverlapsWith(Interval other)
        {
            // Both ends are inclusive, so [0, 10] and [10, 20] overlap because they share 10.
            return Start <= other.End && other.Start <= End;
        }
        public bool Equals(Interval other) => Start == other.Start && End == other.End;
        public override bool Equals(object? obj) => obj is Interval other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Start, End);
        public override string ToString() => $"[{Start}, {End}]";
    }

    async void ButtonRead_Click(object sender, RoutedEventArgs e)
    {
        string name;
        string msg;
        // When UiOperEnable is false, or the sender is not a Button, the click does nothing and
        // the UI stays unlocked.
        if (sender is Button button && button != null
            && ViewModel.UiOperEnable && button != null)
        {
            // An empty name matches no entry, because the loop skips every entry when the name is
            // empty.
            name = button.Tag?.ToString() ?? String.Empty;
            msg = string.Empty;
            button.IsEnabled = false;
            ViewModel.LockUI = true;
            await Task.Run(async () =>
            {
                // Every entry whose name matches is read, so duplicate names are read once each,
                // in list order.
                for (int n = 0; n < this.ViewModel.DownloadFiles.Count; n++)
                {
                    if (string.IsNullOrEmpty(this.ViewModel.DownloadFiles[n].Name)
                        || string.IsNullOrEmpty(name)
                        || this.ViewModel.DownloadFiles[n].Name != name) continue;
                    int len;
                    switch (name)
                    {
                        case "MBR":
                        case "APP":
                        case "USER":
                        case "NOR Flash":
                        case "RAM":
                            uint flashID;
                            // NOR entries initialise external flash and keep the returned flash
                            // ID. APP and USER entries initialise internal flash. Any other type
                            // skips Init and reads directly.
                            if(this.ViewModel.DownloadFiles[n].Type == FileDetailType.NOR)
                            {
                                if (Board.Init(
                                    ModelFun.GetInitParam(true, this.ViewModel.FlashConfig),
                                    out flashID))
                                {
                                    this.ViewModel.FlashIDEx = flashID;
                                    msg = WorkOnBoards.isChinese ? $"Init外部Flash成功！" : $"Init external Flash successful!";
                                    Log(msg);
                                }
                                else
                                {
                                    msg = WorkOnBoards.isChinese ? $"Init外部Flash失败！errCode:{Board.errCode}" : $"Init external Flash failed! errCode:{Board.errCode}";
                                    Log(msg);
                                    Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                                    // Returning here ends the whole task, so later matching
                                    // entries are not read. The button and LockUI are still
                                    // restored after the await.
                                    return;
                                }
                            }
                            else if(this.ViewModel.DownloadFiles[n].Type == FileDetailType.NOR
                                || this.ViewModel.DownloadFiles[n].Type == FileDetailType.APP
                                || this.ViewModel.DownloadFiles[n].Type == FileDetailType.USER)
                            {
                                if (Board.Init(ModelFun.GetInitParam(false, this.ViewModel.FlashConfig),
                                    out flashID))
                                {
                                    msg = WorkOnBoards.isChinese ? $"Init内部Flash成功！" : $"Init internal Flash successful!";
                                    Log(msg);
                                }
                                else
                                {
                                    msg = WorkOnBoards.isChinese ? $"Init内部Flash失败！errCode:{Board.errCode}" : $"Init internal Flash failed! errCode:{Board.errCode}";
                                    Log(msg);
                                    Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                                    return;
                                }
                            }
                            // Length is cast to int before the read.
                            await ReadFilesEx(this.ViewModel.DownloadFiles[n].Type, this.ViewModel.DownloadFiles[n].Address,
                            (int)this.ViewModel.DownloadFiles[n].Length);
                            break;
                        case "CFG":
                            // An address of zero is replaced, and the new value is stored back
                            // into the entry, so later reads reuse it. The default is the last 16
                            // KiB of internal flash: with a FlashSize of 256 KiB it becomes
                            // INFLASH_BASE + 240 KiB.
                            if (this.ViewModel.DownloadFiles[n].Address == 0)
                                this.ViewModel.DownloadFiles[n].Address = (uint)((int)GLOBAL_ADDR.INFLASH_BASE + Board.FlashSize - 16 * 1024);//CFG地址
                            // A zero length reads 12 KiB (12288 bytes), which is less than the 16
                            // KiB gap up to the end of flash.
                            len = this.ViewModel.DownloadFiles[n].Length == 0 ? 12 * 1024
                                : (int)this.ViewModel.DownloadFiles[n].Length;
                            await ReadFilesEx(this.ViewModel.DownloadFiles[n].Type, this.ViewModel.DownloadFiles[n].Address, len);
                            break;
                        case "EFUSE":
                            // As with CFG, a zero address is replaced by the efuse base and kept
                            // in the entry. A zero length reads 64 bytes.
                            if (this.ViewModel.DownloadFiles[n].Address == 0)
                                this.ViewModel.DownloadFiles[n].Address = (uint)GLOBAL_ADDR.EFUSE_RANGE;
                            len = this.ViewModel.DownloadFiles[n].Length == 0 ? 64
                                : (int)this.ViewModel.DownloadFiles[n].Length;
                            await ReadFilesEx(this.ViewModel.DownloadFiles[n].Type, this.ViewModel.DownloadFiles[n].Address, len);
                            break;
                        default: break;
                    }
                }
            });
            // This runs after the task finishes, including when it stopped early because Init
            // failed.
            ViewModel.LockUI = false;
            button.IsEnabled = true;
        }
    }
}
