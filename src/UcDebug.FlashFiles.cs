/*
 * Reads flash regions from the connected board into user-chosen .bin files, and writes the
 * selected download images to internal and external flash. Each read first resets Board's step
 * counter to zero, checks or initialises the target, calls Board.Read, reports the outcome through
 * Board_OnFlashProc and Log, and only then opens a save dialog on the UI thread. Writing starts
 * with CheckDownloadFiles, which prunes unusable entries in ViewModel.DownloadFiles and rejects
 * overlapping address ranges. WriteFiles then sums progress steps, initialises internal flash once
 * if needed and writes each file in list order. After an APP-only download it may rewrite the MBR
 * through WriteMBR.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using Ava6627DFU.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Ava6627DFU
{
    public partial class UcDebug : UserControl
    {
        /// <summary>
        /// Reads length bytes at address and offers to save them, naming the file after the enum
        /// name of type. All argument errors are gathered into one message before anything is
        /// reported, so a bad type and a zero address appear together in a single dialog.
        /// </summary>
        private async Task ReadFilesEx(FileDetailType type, uint address, int length)
        {
            Board.ResetStep(0);
            string msg = string.Empty;
            string readType = string.Empty;
            // The range check uses only the smallest and largest defined values. An integer that
            // falls inside that range but matches no member passes it, and is then caught when
            // Enum.GetName yields nothing.
            var enumValues = Enum.GetValues(typeof(FileDetailType)).Cast<int>();
            int maxValue = enumValues.Max();
            int minValue = enumValues.Min();

            if ((int)type < minValue || (int)type > maxValue)
            {
                msg += WorkOnBoards.isChinese ? $"读取类型不在枚举范围之内：[{minValue}, {maxValue}], type:{type}\r\n" : $"The read type is not within the enumeration range: [{minValue}, {maxValue}], type:{type}\r\n";
            }
            else
            {
                readType = Enum.GetName(type);
                if (string.IsNullOrEmpty(readType))
                    msg += WorkOnBoards.isChinese ? $"获取数据类型异常：type:{type}\r\n" : $"Abnormal data type retrieval: type:{type}\r\n";
            }

            // Both conditions must hold: an address of 0 or a length of 0 or less is rejected.
            if (address != 0 && length > 0) { }
            else
            { 
                msg += WorkOnBoards.isChinese ? $"地址或数据长度异常：address:0x{address:X8}, length:{length} \r\n" : $"Address or data length exception: address:0x{address:X8}, length:{length} \r\n";
            }

            // On any validation error the status goes to FAIL before the dialog, and nothing is
            // read from the board.
            if (!string.IsNullOrEmpty(msg))
            {
                this.Board_OnFlashProc(OPSTA.FAIL, WorkOnBoards.isChinese ? "读取"+readType+ "失败！" : "Reading " + readType + " failed!", 1, 1);
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var confirmationBox = MessageBoxManager.GetMessageBoxStandard(WorkOnBoards.isChinese ? "提示" : "prompt", msg);
                    await confirmationBox.ShowWindowDialogAsync(MainWindow.window);
                });
                return;
            }

            Log(WorkOnBoards.isChinese ? "开始读取" + readType + "..." : "Start reading " + readType + "...");
            // A read only counts as good if it succeeds and returns exactly length bytes. A
            // shorter buffer is treated like a failed read.
            var ok = Board.Read(address, length, out byte[]? data);
            if (!(ok && data != null && data.Length == length))
            {
                msg = WorkOnBoards.isChinese ? "读取" + readType + "失败！" : "Reading " + readType + " failed!";
                this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                Log(msg);
                return;
            }
            msg = WorkOnBoards.isChinese ? $"读取{readType}成功！Address：0x{address:X8}，Length：{length}" : $"Read {readType} successfully! Address：0x{address:X8}，Length：{length}";
            this.Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
            Log(msg);

            // The save picker and the write run on the UI thread; the caller runs this on a worker.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
            // Without a top-level window there is no storage provider, so the data read is dropped
            // without saving and without a log line.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
                return;

            var provider = topLevel.StorageProvider;
            // The suggested name joins the read type and a local timestamp. For example, type APP
            // read at 14:05:09 gives a name like APP_yyyyMMdd_140509.bin with the current date
            // filled in.
            var filePicker = await provider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save bin File",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Binaries Files") { Patterns = new[] { "*.bin" } }
                },
                SuggestedFileName = readType + "_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin",
            });
            // A cancelled picker returns null, so nothing is written and no message is logged.
            if (filePicker != null && !string.IsNullOrEmpty(filePicker.Path.LocalPath))
            {
                // The stream comes from the storage provider rather than from the local path. It
                // is disposed in finally so the file is released even if WriteAsync throws.
                Stream stream = await filePicker.OpenWriteAsync();
                try
                {
                    await stream.WriteAsync(data, 0, data!.Length);
                    Log(WorkOnBoards.isChinese ? "文件保存成功！Path: " + filePicker.Path.LocalPath : "File saved successfully! Path: " + filePicker.Path.LocalPath);
                }
                finally
                {
                    if (stream != null)
                        await stream.DisposeAsync();
                }
            }
            });
        }

        /// <summary>
        /// Dumps the whole internal flash (isInFlash true) or the whole external flash to a .bin
        /// file. Each branch initialises its flash with the matching GetInitParam flag and stores
        /// the returned id in ViewModel.FlashIDEx. On init failure it logs errCode and stops before
        /// any read.
        /// </summary>
        private async Task ReadFiles(bool isInFlash = true)
        {
            Board.ResetStep(0);
            string msg = string.Empty;
            bool ok = false;
            uint address = 0;
            int length = 0;
            if (isInFlash)
            {
                // For internal flash the dump size comes from Board.FlashSize, not from the id
                // returned by Init.
                address = (uint)GLOBAL_ADDR.INFLASH_BASE;
                length = Board.FlashSize;
                ok = Board.Init(ModelFun.GetInitParam(false, ViewModel.FlashConfig), out uint flashId);
                if (ok)
                {
                    ViewModel.FlashIDEx = flashId;
                    msg = WorkOnBoards.isChinese ? "Init内部Flash成功！" : "Init internal Flash successful!";
                    Log(msg);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? $"Init内部Flash失败！errCode:{Board.errCode}" : $"Init internal Flash failed! errCode:{Board.errCode}";
                    Log(msg);
                    this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                    return;
                }
            }
            else
            {
                ok = Board.Init(ModelFun.GetInitParam(true, ViewModel.FlashConfig), out uint flashId);
                if (ok)
                {
                    ViewModel.FlashIDEx = flashId;
                    msg = WorkOnBoards.isChinese ? "Init外部Flash成功！" : "Init external Flash successful!";
                    Log(msg);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? $"Init外部Flash失败！errCode:{Board.errCode}" : $"Init external Flash failed! errCode:{Board.errCode}";
                    Log(msg);
                    this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                    return;
                }
                address = (uint)GLOBAL_ADDR.EXFLASH_BASE;
                // External size is 2 raised to the low byte of the flash id. For example, a low
                // byte of 0x17 gives 1 << 23 = 8388608 bytes.
                length= 1<<((int)flashId&0xFF);
                // C# masks an int shift count to five bits, so a low byte of 31 gives
                // int.MinValue. This check ends the method there, with no log entry or status.
                if (length < 0)
                    return;
            }
            Log(WorkOnBoards.isChinese ? "开始读取" + (isInFlash ? "内部" : "外部") + "Flash..." : "Start reading " + (isInFlash ? "internal" : "external") + " Flash...");
            // The success test matches ReadFilesEx: the call must succeed and return exactly
            // length bytes.
            ok = Board.Read(address, length, out byte[]? data);
            if (!(ok && data != null && data.Length == length))
            {
                msg = WorkOnBoards.isChinese ? "读取" + (isInFlash ? "内部" : "外部") + "Flash失败！" : "Reading " + (isInFlash ? "internal" : "external") + " Flash failed!";
                this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                Log(msg);
                return;
            }
            // Only the Chinese text carries the address and length; the English text names just
            // the flash kind.
            msg = WorkOnBoards.isChinese ? $"读取{(isInFlash ? "内部" : "外部")}Flash成功！Address：0x{address:X8}，Length：{length}" : "Read " + (isInFlash ? "internal" : "external") + " Flash successfully!";
            this.Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
            Log(msg);
            // The save picker and the write run on the UI thread; the caller runs this on a worker.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null)
                    return;

                var provider = topLevel.StorageProvider;
                var filePicker = await provider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = "Save bin File",
                    FileTypeChoices = new[]
                    {
                        new Avalonia.Platform.Storage.FilePickerFileType("Binaries Files") { Patterns = new[] { "*.bin" } }
                    },
                    SuggestedFileName = (isInFlash ? "In" : "Ex") + "Flash_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin",
                });
                if (filePicker != null && !string.IsNullOrEmpty(filePicker?.Path.LocalPath))
                {
                    // FileMode.Create truncates any existing file at the chosen path. The stream
                    // uses a 40-byte buffer and asynchronous I/O.
                    using (FileStream fs = new FileStream(filePicker.Path.LocalPath, FileMode.Create, FileAccess.Write, FileShare.None, 40, true))
                    {
                        await fs.WriteAsync(data, 0, data.Length);
                        Log(WorkOnBoards.isChinese ? "文件保存成功！Path: " + filePicker.Path.LocalPath : "File saved successfully! Path: " + filePicker.Path.LocalPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the picker, from opening the file or from the write all end here,
                // as a log line only. The read status set above stays OK.
                Log(WorkOnBoards.isChinese ? "文件保存失败！err: " + ex.Message : "File save failed! err: " + ex.Message);
            }
            });
        }

        /// <summary>
        /// Checks the selected download entries and builds one inclusive address interval per
        /// usable image. On the first rule broken it sets msg, reports FAIL and returns false.
        /// Entries whose file is missing or unreadable are deselected and cleared in the view model
        /// as a side effect, so WriteFiles later skips them.
        /// </summary>
        private bool CheckDownloadFiles(out string msg)
        {
            List<Interval> intervals = new List<Interval>();
            msg = string.Empty;
            GC.Collect();
            FileCheck fc = new FileCheck();
            if (ViewModel.DownloadFiles != null && ViewModel.DownloadFiles.Count > 0)
            {
                for (int i = 0; i < ViewModel.DownloadFiles.Count; ++i)
                {
                    if (!ViewModel.DownloadFiles[i].IsSelected)
                        continue;
                    var path = ViewModel.DownloadFiles[i].Path;
                    // A path with no root is taken as relative and prefixed with App.BaseDirectory
                    // by plain string joining.
                    if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(System.IO.Path.GetPathRoot(path)))
                        path = App.BaseDirectory + path;
                    // A missing file clears the path and selection silently; unlike the load
                    // failure below, nothing is logged.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        ViewModel.DownloadFiles[i].Path = string.Empty;
                        ViewModel.DownloadFiles[i].IsSelected = false;
                        continue;
                    }

                    byte[] bytes = null;
                    uint loadaddress = 0;
                    string loadName = string.Empty;
                    bytes = FirmwareFile.ReadFile(path, ref loadaddress, ref loadName);
                    // An image is accepted only if it holds more than one byte, has a name and has
                    // a nonzero address.
                    if (bytes != null && bytes.Length > 1 && !string.IsNullOrEmpty(ViewModel.DownloadFiles[i].Name) && ViewModel.DownloadFiles[i].Address != 0)
                    {
                        // Each image occupies the range from its set address up to its last byte,
                        // both ends inclusive as OverlapsWith takes them.
                        intervals.Add(new Interval(ViewModel.DownloadFiles[i].Address, (uint)(ViewModel.DownloadFiles[i].Address + bytes.Length - 1), ViewModel.DownloadFiles[i].Name));

                        // FileCheck records, per type, that an entry of that type was accepted,
                        // plus its list index. For NOR, CFG and USER it also records the address
                        // checked below. If a type appears twice, the later entry overwrites the
                        // earlier one.
                        switch (ViewModel.DownloadFiles[i].Type)
                        {
                            case FileDetailType.MBR:
                                fc.MBR.Flag = true;
                                fc.MBR.Index = i;
                                break;
                            case FileDetailType.APP:
                                fc.APP.Flag = true;
                                fc.APP.Index = i;
                                break;
                            case FileDetailType.NOR:
                                fc.NOR.Flag = true;
                                fc.NOR.Index = i;
                                fc.NOR.Address = ViewModel.DownloadFiles[i].Address;
                                break;
                            case FileDetailType.CFG:
                                fc.CFG.Flag = true;
                                fc.CFG.Index = i;
                                fc.CFG.Address = ViewModel.DownloadFiles[i].Address;
                                break;
                            case FileDetailType.USER:
                                fc.USER.Flag = true;
                                fc.USER.Index = i;
                                fc.USER.Address = ViewModel.DownloadFiles[i].Address;
                                break;
                        }
                    }
                    else
                    {
                        // A failed load also clears Size and Length, so the step count in
                        // WriteFiles ignores the entry.
                        ViewModel.DownloadFiles[i].Path = string.Empty;
                        ViewModel.DownloadFiles[i].IsSelected = false;
                        ViewModel.DownloadFiles[i].Size = string.Empty;
                        ViewModel.DownloadFiles[i].Length = 0;
                        var tmpMsg = WorkOnBoards.isChinese ? "加载" + ViewModel.DownloadFiles[i].Name + "文件失败。" : "Failed to load " + ViewModel.DownloadFiles[i].Name + " file.";
                        Log(tmpMsg);
                    }
                }
            }
            // The checks run in this order and only the first one that fails sets msg. The overlap
            // scan runs only when every earlier check passes.
            if (intervals.Count == 0)
            {
                msg = WorkOnBoards.isChinese ? "请选择待烧录文件！" : "Please select files to be downloaded!";
            }
            else if (fc.CFG.Flag && fc.CFG.Address == 0)
            {
                msg = WorkOnBoards.isChinese ? "CFG烧录地址不能为0！" : "CFG download address cannot be 0!";
            }
            else if (fc.USER.Flag && fc.USER.Address == 0)
            {
                msg = WorkOnBoards.isChinese ? "USER烧录地址不能为0！" : "USER download address cannot be 0!";
            }
            else if (fc.NOR.Flag && fc.NOR.Address == 0)
            {
                msg = WorkOnBoards.isChinese ? "NOR Flash烧录地址不能为0！" : "NOR Flashdownload address cannot be 0!";
            }
            else
            {
                // 检查所有区间是否重叠烧录,不能重叠。
                for (int i = 0; i < intervals.Count; ++i)
                {
                    // Every pair is compared once. The break leaves only the inner loop, so the
                    // outer loop keeps going; if several pairs overlap, the message names the last
                    // pair found. For example, intervals 0x1000–0x13FF and 0x1300–0x17FF overlap.
                    for (int j = i + 1; j < intervals.Count; ++j)
                    {
                        var result = intervals[i].OverlapsWith(intervals[j]);
                        if (result == true)
                        {
                            msg = WorkOnBoards.isChinese ? $"{intervals[j].Name}与{intervals[i].Name}的烧录区间重叠了！" : $"The burning interval between {intervals[j].Name} and {intervals[i].Name} overlaps!";
                            break;
                        }
                    }
                }
            }
            GC.Collect();
            // An empty msg means every check passed. Otherwise the failure is shown through
            // Board_OnFlashProc here, and the caller only shows the dialog.
            if (msg != string.Empty)
            {
                this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads every selected file in list order and stops at the first write failure. It
        /// runs as async void, so callers cannot await it and exceptions are not returned to them.
        /// </summary>
        private async void WriteFiles()
        {
            bool ok = false;
            int count = 0;
            int maxStep = 0;
            string msg = string.Empty;
            int appIndex = -1, mbrIndex = -1;

            var isInitInnerFlash = false;

            // On failure the dialog is awaited first, and the FAIL status is set only after the
            // user closes it.
            if (!CheckDownloadFiles(out msg))
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var confirmationBox = MessageBoxManager.GetMessageBoxStandard(WorkOnBoards.isChinese ? "操作提示" : "Operation prompt", msg);
                    await confirmationBox.ShowWindowDialogAsync(MainWindow.window);
                    this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                });
                return;
            }

            for (int i = 0; i < ViewModel.DownloadFiles.Count; ++i)
            {
                var file = ViewModel.DownloadFiles[i];
                // Entries with zero Length add no progress steps and do not count toward the
                // internal-flash check.
                if (!file.IsSelected || file.Path == null || file.Address == 0 || file.Length == 0)
                    continue;
                // Progress counts one step per started 4096-byte page. For example, 10000 bytes is
                // two full pages plus 1808 bytes, giving 3 steps. The total goes to
                // Board.ResetStep before any write.
                var lastPageLength = file.Length % 4096;
                var pages = file.Length / 4096 + (lastPageLength > 0 ? 1 : 0);
                maxStep += (int)pages;

                // Internal flash is initialised once before the loop if any MBR, APP, USER or CFG
                // image is selected. The indexes of the APP and MBR entries are kept for the MBR
                // check and the reboot prompt.
                if (file.Type == FileDetailType.MBR || file.Type == FileDetailType.APP || file.Type == FileDetailType.USER || file.Type == FileDetailType.CFG)
                {
                    isInitInnerFlash = true;
                    if (file.Type == FileDetailType.APP)
                        appIndex = i;
                    else if (file.Type == FileDetailType.MBR)
                        mbrIndex = i;
                }
            }

            if (maxStep == 0)
            {
                msg = WorkOnBoards.isChinese ? "请选择待烧录文件！" : "Please select the file to be burned!";
                Log(msg);
                return;
            }
            // The step total has to be set before the first WriteFile so progress is measured
            // against every selected page.
            Board.ResetStep(maxStep);
            if (isInitInnerFlash)
            {
                if (Board.Init(ModelFun.GetInitParam(false, ViewModel.FlashConfig), out _))
                {
                    msg = WorkOnBoards.isChinese ? "Init内部Flash成功！" : "Init internal Flash successful!";
                    Log(msg);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? $"Init内部Flash失败！errCode:{Board.errCode}" : $"Init internal Flash failed! errCode:{Board.errCode}";
                    Log(msg);
                    this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                    return;
                }
            }
            // Files are written in list order. Each is written after the initialisation set up for
            // it, internal before the loop or external just below.
            foreach (var file in ViewModel.DownloadFiles)
            {
                if (!file.IsSelected || file.Path == null || file.Address == 0)
                    continue;
                if (file.Type == FileDetailType.APP)
                {
                    Log(WorkOnBoards.isChinese ? "开始烧录APP" : "Start downloading APP..");
                }
                else if (file.Type == FileDetailType.NOR)
                {
                    // External flash is initialised again before each NOR image, and the id is
                    // stored in FlashIDEx as in ReadFiles.
                    ok = Board.Init(ModelFun.GetInitParam(true, ViewModel.FlashConfig), out uint flashId);
                    if (ok)
                    {
                        ViewModel.FlashIDEx = flashId;
                        msg = WorkOnBoards.isChinese ? "Init外部Flash成功！" : "Init external Flash successful!";
                        Log(msg);
                    }
                    else
                    {
                        msg = WorkOnBoards.isChinese ? $"Init外部Flash失败！errCode:{Board.errCode}" : $"Init external Flash failed! errCode:{Board.errCode}";
                        Log(msg);
                        this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                        return;
                    }
                }
                // The message from WriteFile is logged under the type name. Then the loop stops at
                // the first failed write and returns without setting a FAIL status here.
                ok = Board.WriteFile(file.Path, file.Address, out msg, true);
                Log(Enum.GetName(typeof(FileDetailType), file.Type) + " " + msg);
                if (!ok)
                    return;
                ++count;
            }
            // Count stays zero only if no entry passed the skip filter, so nothing was written.
            if (count == 0)
            {
                this.Board_OnFlashProc(OPSTA.FAIL, WorkOnBoards.isChinese ? "烧录失败！" : "Download Failed!", 1, 1);
                return;
            }

            // The board computes a CRC32 over 0xB8 bytes starting 0x2100 past the internal flash
            // base. The four bytes stored right after that range are then read back and compared
            // with it. A failed verify or read ends the method with no status set.
            if (appIndex != -1 && mbrIndex == -1)
            {
                //APP烧录才需要检查MBR
                ok = Board.Verify(VERIFY_TYPE.CRC32, (uint)GLOBAL_ADDR.INFLASH_BASE + 0x2100, 0xB8, out byte[]? dataVerify);
                if (ok == false || dataVerify == null)
                    return;
                ok = Board.Read((uint)GLOBAL_ADDR.INFLASH_BASE + 0x2100 + 0xB8, 4, out byte[] crc32);
                if (ok == false || crc32 == null)
                    return;
                // If the bytes differ, WriteMBR rewrites the MBR. If that fails, the method
                // returns before reporting success.
                if (!dataVerify.SequenceEqual(crc32))
                {
                    ok = this.WriteMBR();
                    if (ok == false)
                        return;
                }
            }

            this.Board_OnFlashProc(OPSTA.OK, WorkOnBoards.isChinese ? "烧录成功！" : "Download successful！", 1, 1);

            // After an APP download the user is asked whether to reboot. The reboot starts at the
            // APP entry's configured address, and its result is reported and logged.
            if (appIndex != -1)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var confirmationBox = MessageBoxManager.GetMessageBoxStandard(WorkOnBoards.isChinese ? "确认操作" : "Confirm operation", WorkOnBoards.isChinese ? "是否从APP reboot？" : "If reboot from the APP?", ButtonEnum.YesNo);
                    var res = await confirmationBox.ShowWindowDialogAsync(MainWindow.window);
                    if (res == ButtonResult.Yes)
                    {
                        ok = Board.Reboot(ViewModel.DownloadFiles[appIndex].Address);
                        if (ok)
                        {
                            msg = WorkOnBoards.isChinese ? $"Reboot成功！Address:0x{ViewModel.DownloadFiles[appIndex].Address:X8}" : $"Reboot successful! Address:0x{ViewModel.DownloadFiles[appIndex].Address:X8}";
                            this.Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
                        }
                        else
                        {
                            msg = WorkOnBoards.isChinese ? $"Reboot失败！Address:0x{ViewModel.DownloadFiles[appIndex].Address:X8}" : $"Reboot failed! Address:0x{ViewModel.DownloadFiles[appIndex].Address:X8}";
                            this.Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                        }
                        Log(msg);
                    }
                });
            }
        }

        /// <summary>
        /// Writes the first .bin found under App.BaseDirectory and all its subfolders whose name
        /// contains MBR in any letter case. The image goes to 0x2000 past the internal flash base.
        /// Returns that write's result, or false if no such file exists.
        /// </summary>
        public bool WriteMBR()
        {
            string[] files = System.IO.Directory.GetFiles(App.BaseDirectory, "*.bin", System.IO.SearchOption.AllDirectories);
            foreach (var file in files)
            {
                string fileName = System.IO.Path.GetFileName(file);
                // ToUpper makes the match case-insensitive, so names like mbr.bin or Boot_Mbr.bin
                // also qualify.
                if (fileName.ToUpper().Contains("MBR") == false)
                    continue;

                uint address = (uint)GLOBAL_ADDR.INFLASH_BASE + 0x2000;
                Log("开始烧录MBR0");
                // Only the first match is written; the return inside the loop skips any other
                // matching files.
                var ok = Board.WriteFile(file, address, out string msg, true);
                Log("MBR0 " + msg);
                return ok;
            }
            return false;
        }
    }
}
