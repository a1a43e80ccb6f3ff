/*
 * Reads, checks and programs the chip's 64-byte EFUSE area, along with its chip-lock and
 * flash-encryption state, through Board for the debug control. Both ReadConfig overloads decode
 * the same layout: UserData, UID, Analog and PublicHash, then a flag byte and a byte of inverted
 * enable bits. They decode into either ViewModel.EFUSE or a fresh EFUSE object. WriteConfigAsync
 * takes a fresh snapshot and unlocks after a confirmation dialog if asked. It then toggles flash
 * encryption, lets CheckEFUSE validate and write the area, and locks last. WriteConfigAsyncEx
 * keeps that order, using ViewModel.EFUSE as the stored state and merging the requested values
 * into the raw bytes itself. Flag bits are only ORed in, and UserData or the key hash are copied
 * only over a stored all-zero value.
 */
using Avalonia.Controls;
using Ava6627DFU.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Ava6627DFU.ViewModels;
using Avalonia.Media;

namespace Ava6627DFU;

public partial class UcDebug : UserControl
{
    /// <summary>
    /// Fills ViewModel.EFUSE from the chip and returns the raw 64-byte area in data. False means a
    /// Board call failed or returned a wrong length; IsChipLock and IsEncryptFlash may already be
    /// updated by then.
    /// </summary>
    bool ReadConfig(out byte[] data)
    {
        bool ok = false;
        data = null;

        // Board.FlashEncrypt(false, true) runs before the 2-byte state read at 0x00401000; if it
        // fails, nothing is read and data stays null.
        ok = Board.FlashEncrypt(false, true);
        if (!ok) return false;

        ok = Board.Read(0x00401000, 2, out byte[] flashEncryptData);
        if (!ok || flashEncryptData == null || flashEncryptData.Length != 2) return false;

        // 0xFF means off; any other value at offset 0 counts as chip lock, and at offset 1 as
        // flash encryption.
        ViewModel.EFUSE.IsChipLock = (flashEncryptData[0] == 0xFF) ? false : true;
        ViewModel.EFUSE.IsEncryptFlash = (flashEncryptData[1] == 0xFF) ? false : true;
        if (ViewModel.EFUSE.IsEncryptFlash)
        {
            // FlashEncrypt(true, false) is called only when the second state byte marks flash as
            // encrypted, and always before the EFUSE read.
            ok = Board.FlashEncrypt(true, false);
            if (!ok) return false;
        }

        ok = Board.Read((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, out data);
        if (!ok || data == null || data.Length != 64) return false;

        // The four arrays are copied back to back, so each offset is the sum of the earlier array
        // lengths. CheckEFUSE and WriteConfigAsyncEx use the fixed offsets 0, 30 and 62 for the
        // same bytes, so the array sizes and those constants must stay in step.
        int index = 0;
        Array.Copy(data, index, ViewModel.EFUSE.UserData, 0, ViewModel.EFUSE.UserData.Length);
        index += ViewModel.EFUSE.UserData.Length;

        Array.Copy(data, index, ViewModel.EFUSE.UID, 0, ViewModel.EFUSE.UID.Length);
        index += ViewModel.EFUSE.UID.Length;

        Array.Copy(data, index, ViewModel.EFUSE.Analog, 0, ViewModel.EFUSE.Analog.Length);
        index += ViewModel.EFUSE.Analog.Length;

        Array.Copy(data, index, ViewModel.EFUSE.PublicHash, 0, ViewModel.EFUSE.PublicHash.Length);
        index += ViewModel.EFUSE.PublicHash.Length;

        // Flag byte layout: bit 0 is safe enable, bit 1 SWD closed, bit 2 secure boot, bits 3-4
        // the flash delay index (0..3), and bits 5-7 the low three bits of CustomID.
        ViewModel.EFUSE.IsEnableSafe = ((data[index] & 0x01) == 0) ? false : true;
        ViewModel.EFUSE.IsCloseSWD = ((data[index] & 0x02) == 0) ? false : true;
        ViewModel.EFUSE.IsOpenSecureboot = ((data[index] & 0x04) == 0) ? false : true;
        ViewModel.EFUSE.FlashDelayTimeIndex = (byte)((data[index] & 0x18) >> 3);
        // CustomID is 5 bits and takes its bits 3-4 from bits 0-1 of the next byte. For example,
        // 0xE8 followed by 0x01 gives delay index 1 and CustomID 7 | 8 = 15.
        ViewModel.EFUSE.CustomID = (byte)((((data[index] & 0xE0) >> 5) | ((data[index + 1] & 0x03) << 3)));
        index += 1;
        // The enable bits in the following byte are inverted: a cleared bit means enabled, so 0x00
        // enables all six and 0xFC disables them all. Bits 0-1 of this byte only feed CustomID.
        ViewModel.EFUSE.IsBleEnable = ((data[index] & 0x04) == 0) ? true : false;
        ViewModel.EFUSE.IsRamEnable = ((data[index] & 0x08) == 0) ? true : false;
        ViewModel.EFUSE.IsUserDataEnable = ((data[index] & 0x10) == 0) ? true : false;
        ViewModel.EFUSE.IsUidAnalogEnable = ((data[index] & 0x20) == 0) ? true : false;
        ViewModel.EFUSE.IsBit240To500Enable = ((data[index] & 0x40) == 0) ? true : false;
        ViewModel.EFUSE.IsBit501To507Enable = ((data[index] & 0x80) == 0) ? true : false;

        return true;
    }
    /// <summary>
    /// Null-aware comparison of two brushes by Color and Opacity.
    /// </summary>
    public static bool SolidColorBrushesEqual(SolidColorBrush brush1, SolidColorBrush brush2)
    {
        if (brush1 == null || brush2 == null)
        {
            // Exactly one argument is null at this point unless both are, so this is true only for
            // two nulls.
            return brush1 == brush2;
        }

        // Compare the color and opacity
        return brush1.Color == brush2.Color && brush1.Opacity == brush2.Opacity;
    }
    /// <summary>
    /// Merges the requested settings into a fresh read of the EFUSE area and writes it only if
    /// something changed. The efuse argument is the earlier snapshot used for the refusal checks,
    /// while the edits go into data. msg carries the error or the write result, and stays empty
    /// when nothing needed writing. The chip is written only at the very end, so any refusal leaves
    /// it untouched.
    /// </summary>
    public bool CheckEFUSE(EFUSE efuse, out string msg, out byte[] data)
    {
        bool ok = false;
        msg = string.Empty;
        data = null;

        bool isNeedWrite = false;

        // Editing the chip's current bytes rather than the snapshot lets the OR operations below
        // keep every bit already programmed.
        ok = Board.Read((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, out data);
        if (!ok || data == null || data.Length != 64) return false;

        if (ViewModel.BUserData != null)
        {
            if (ViewModel.BUserData.Length != 8)
            {
                msg = WorkOnBoards.isChinese ? "UserData无效！" : "Invalid UserData!";
                return false;
            }
            // Any non-zero stored UserData is refused, even when it equals the requested value.
            if (!efuse.UserData.SequenceEqual(new byte[8]))
            {
                msg = WorkOnBoards.isChinese ? "Efuse区域的UserData为非零数据，不支持修改!" : "The UserData in the Efuse area is non-zero and cannot be modified!";
                return false;
            }
            // An all-zero request changes nothing; any other request lands in bytes 0-7.
            if (!ViewModel.BUserData.SequenceEqual(new byte[8]))
            {
                Array.Copy(ViewModel.BUserData, data, ViewModel.BUserData.Length);
                isNeedWrite = true;
            }
        }

        // A 32-byte private key yields a 64-byte public key, whose 32-byte hash goes to bytes
        // 30-61. A null key skips this step, and a key of any other length is refused.
        if (ViewModel.BPrivateKey != null && ViewModel.BPrivateKey.Length == 32)
        {
            byte[] publickey = Board.GetPublicKey(ViewModel.BPrivateKey);
            if (publickey.Length == 64)
            {
                byte[] hash = Board.GetHash(publickey);
                if (hash.Length != 32) 
                {
                    msg = WorkOnBoards.isChinese ? "hash无效！" : "Invalid hash!";
                    return false;
                }

                // The hash is written only over an all-zero stored hash. An equal stored hash
                // needs no write, and a different one is refused even though the message reads as
                // a question.
                if (efuse.PublicHash.SequenceEqual(new byte[32]))
                {
                    Array.Copy(hash, 0, data, 30, hash.Length);
                    isNeedWrite = true;
                }
                else if (!efuse.PublicHash.SequenceEqual(hash))
                {
                    msg = WorkOnBoards.isChinese ? "芯片已经存在不同的hash，是否继续修改！" : "The chip already has different hashes. Do you want to continue modifying it!";
                    return false;
                }

            }
            else
            {
                msg = WorkOnBoards.isChinese ? "publickey无效！" : "Invalid publickey!";
                return false;
            }
        }
        else if(ViewModel.BPrivateKey != null)
        {
            msg = WorkOnBoards.isChinese ? "密钥无效！" : "Invalid privateKey!";
            return false;
        }

        // Each flag bit may only go from 0 to 1. A clear bit that the user asks for is set, while
        // asking to clear a bit the snapshot shows as set is refused. A bit that is already set
        // and also requested falls through both branches unchanged.
        if ((data[62] & 0x01) == 0 && ViewModel.IsEnableSafe)
        {
            data[62] = (byte)(data[62] | 0x01);
            isNeedWrite = true;
        }
        else if(efuse.IsEnableSafe && !ViewModel.IsEnableSafe)
        {
            msg = WorkOnBoards.isChinese ? "Efuse区域的安全使能已经开启，不支持修改!" : "The security enable for Efuse area has been enabled and cannot be modified!";
            return false;
        }

        if ((data[62] & 0x02) == 0 && ViewModel.IsCloseSWD)
        {
            data[62] = (byte)(data[62] | 0x02);
            isNeedWrite = true;
        }
        else if (efuse.IsCloseSWD && !ViewModel.IsCloseSWD)
        {
            msg = WorkOnBoards.isChinese ? "Efuse区域的SWD已经关闭，不支持修改!" : "The SWD for Efuse area has been closed and cannot be modified!";
            return false;
        }
        if ((data[62] & 0x04) == 0 && ViewModel.IsOpenSecureboot)
        {
            data[62] = (byte)(data[62] | 0x04);
            isNeedWrite = true;
        }
        else if (efuse.IsOpenSecureboot && !ViewModel.IsOpenSecureboot)
        {
            msg = WorkOnBoards.isChinese ? "Efuse区域的Secureboot已经开启，不支持修改!" : "The Secureboot for Efuse area has been opened and cannot be modified!";
            return false;
        }
        // The delay index bits are ORed, so the new value must contain every bit of the stored
        // one. Lower values are refused, and so is 1 to 2, because 01 | 10 would give 3. Allowed
        // changes are 0 to any value, 1 to 3, and 2 to 3.
        if (
            efuse.FlashDelayTimeIndex > ViewModel.FlashDelayTimeIndex || 
            (efuse.FlashDelayTimeIndex ==1 && ViewModel.FlashDelayTimeIndex ==2)
            )
        {
            msg = WorkOnBoards.isChinese ? $"Efuse区域不支持将{efuse.FlashDelayTimeIndex}改写为{ViewModel.FlashDelayTimeIndex}!" : $"The Efuse area does not support rewriting {efuse.FlashDelayTimeIndex} to {ViewModel.FlashDelayTimeIndex}!";
            return false;
        }
        if (efuse.FlashDelayTimeIndex != ViewModel.FlashDelayTimeIndex)
        {
            // For example, stored index 1 (0x08) with requested index 3 gives 0x08 | (3 << 3) =
            // 0x18, which decodes as index 3.
            data[62] = (byte)(data[62] | (byte)(ViewModel.FlashDelayTimeIndex << 3));
            isNeedWrite = true;
        }
        // These consistency rules run after the merge but before the write. Safe enable needs a
        // non-zero 32-byte private key; without safe enable, a 32-byte key, closing SWD and
        // enabling secure boot are all refused.
        if (ViewModel.IsEnableSafe)
        {
            
            if (ViewModel.BPrivateKey == null || ViewModel.BPrivateKey.Length != 32 || ViewModel.BPrivateKey.SequenceEqual(new byte[32]))
            {
                msg = WorkOnBoards.isChinese ? "EFUSE区域的安全使能必须要与公钥hash搭配使用，当前的私钥错误！" : "The security enablement of the EFUSE area must be used in conjunction with the public key hash, the current private key is incorrect!";
                return false;
            }
        }
        else
        {
            if (ViewModel.BPrivateKey != null && ViewModel.BPrivateKey.Length == 32)
            {
                msg = WorkOnBoards.isChinese ? "EFUSE区域的公钥hash必须要与安全使能搭配使用！" : "The public key hash of the EFUSE area must be used in conjunction with security enablement!";
                return false;
            }
            if (ViewModel.IsCloseSWD)
            {
                msg = WorkOnBoards.isChinese ? "EFUSE区域的SWD关闭必须要与安全使能搭配使用！" : "The closure of the SWD in the EFUSE area must be used in conjunction with a safety enable!";
                return false;
            }
            if (ViewModel.IsOpenSecureboot)
            {
                msg = WorkOnBoards.isChinese ? "EFUSE区域的Secureboot开启必须要与安全使能搭配使用！" : "The activation of Secureboot in the EFUSE area must be used in conjunction with security enablement!";
                return false;
            }
        }
        // A single 64-byte write covers all the changes; when nothing changed, true is returned
        // with msg empty.
        if (isNeedWrite)
        {
            ok = Board.Write((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, data, "");
            if (ok)
            {
                msg = WorkOnBoards.isChinese ? "EFUSE区域设置成功！" : "EFUSE area setting successful!";
            }
            else
            {
                msg = WorkOnBoards.isChinese ? "EFUSE区域设置失败！" : "EFUSE region setting failed!";
            }
            return ok;
        }

        return true;
    }
    /// <summary>
    /// Same decode as the other overload, but into a new EFUSE object, leaving ViewModel.EFUSE
    /// untouched. On failure efuse is still non-null but only partly filled.
    /// </summary>
    bool ReadConfig(out EFUSE efuse)
    { 
        bool ok = false;
        byte[] data = null;

        efuse = new EFUSE();

        // Same sequence as the other overload: FlashEncrypt(false, true), the 2-byte state read,
        // then FlashEncrypt(true, false) only when flash is encrypted.
        ok = Board.FlashEncrypt(false, true);
        if (!ok) return false;

        ok = Board.Read(0x00401000, 2, out byte[] flashEncryptData);
        if (!ok || flashEncryptData == null || flashEncryptData.Length != 2) return false;
                                                                                    
        efuse.IsChipLock = (flashEncryptData[0] == 0xFF) ? false : true;
        efuse.IsEncryptFlash = (flashEncryptData[1] == 0xFF) ? false : true;
        if(efuse.IsEncryptFlash) 
        {
            ok = Board.FlashEncrypt(true, false);
            if (!ok) return false;
        }

        ok = Board.Read((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, out data);
        if (!ok || data == null || data.Length != 64) return false;
        int index = 0;
        Array.Copy(data, index, efuse.UserData, 0, efuse.UserData.Length);
        index += efuse.UserData.Length;

        Array.Copy(data, index, efuse.UID, 0, efuse.UID.Length);
        index += efuse.UID.Length;

        Array.Copy(data, index, efuse.Analog, 0, efuse.Analog.Length);
        index += efuse.Analog.Length;

        Array.Copy(data, index, efuse.PublicHash, 0, efuse.PublicHash.Length);
        index += efuse.PublicHash.Length;

        efuse.IsEnableSafe = ((data[index] & 0x01) == 0) ? false : true;
        efuse.IsCloseSWD = ((data[index] & 0x02)==0) ? false : true;
        efuse.IsOpenSecureboot = ((data[index] & 0x04) == 0) ? false : true;
        efuse.FlashDelayTimeIndex = (byte)((data[index] & 0x18) >> 3);
        efuse.CustomID = (byte)((((data[index] & 0xE0) >> 5) | ((data[index+1] & 0x03) << 3)));
        index += 1;
        efuse.IsBleEnable = ((data[index] & 0x04) == 0) ? true : false;
        efuse.IsRamEnable = ((data[index] & 0x08) == 0) ? true : false;
        efuse.IsUserDataEnable = ((data[index] & 0x10) == 0) ? true : false;
        efuse.IsUidAnalogEnable = ((data[index] & 0x20) == 0) ? true : false;
        efuse.IsBit240To500Enable = ((data[index] & 0x40) == 0) ? true : false;
        efuse.IsBit501To507Enable = ((data[index] & 0x80) == 0) ? true : false;

        return true;
    }
    /// <summary>
    /// Applies the requested settings in a fixed order: optional unlock, flash-encryption change,
    /// EFUSE check and write, then optional lock. Every failure returns false at once, so later
    /// steps never run; the do/while(false) only groups the steps.
    /// </summary>
    async Task<bool> WriteConfigAsync()
    {
        
        string msg = "";
        bool ok = false;
        EFUSE efuse;
        // The snapshot taken before any change is the reference for the unlock test, the
        // encryption test and CheckEFUSE.
        ok = ReadConfig(out efuse);
        if (!ok) return false;
        
        do
        {
            // Lock changes are skipped entirely while safe enable is requested.
            if (!ViewModel.IsEnableSafe)
            {
                if (!ViewModel.IsChipLock)
                {
                    // Unlocking a chip that is currently locked needs the user's confirmation,
                    // since the dialog warns that Flash will be erased.
                    if(!ViewModel.IsChipLock && efuse.IsChipLock == true)
                    {
                        // Invoke with an async lambda returns its Task, and awaiting it ensures ok
                        // holds the dialog result before the check below. The dialog runs on the
                        // UI thread, owned by the main window.
                        await Dispatcher.UIThread.Invoke(async () =>
                        {
                            var confirmationBox = MessageBoxManager.GetMessageBoxStandard(
                                WorkOnBoards.isChinese ? "确认操作" : "Confirm operation ",
                                WorkOnBoards.isChinese ? "执行解锁操作，将会擦除Flash，是否继续?" : "Executing the unlock operation will erase Flash. Do you want to continue?",
                                ButtonEnum.YesNo, Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen
                                );
                            
                            ButtonResult res = await confirmationBox.ShowWindowDialogAsync(Views.MainWindow.window);
                            if (res != ButtonResult.Yes)
                            {
                                msg = WorkOnBoards.isChinese ? "解锁失败!" : "Unlock failed!";
                                Log(msg);
                                ok = false;
                            }
                            else
                            {
                                ok = true;
                            }
                        });
                        if (!ok)
                        {
                            Board_OnFlashProc(ok ? OPSTA.OK : OPSTA.FAIL, msg, 1.0, 1.0);
                            // Declining puts the view model's lock flag back to the chip's state,
                            // so the UI matches the chip.
                            ViewModel.IsChipLock = efuse.IsChipLock;
                            return false;
                        }
                        // IsChipLock is false here, so this asks Board to unlock.
                        ok = Board.Lock(ViewModel.IsChipLock);
                        if (!ok)
                        {
                            ViewModel.IsChipLock = efuse.IsChipLock;
                            msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁失败！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock failed!";
                        }
                        else
                        {
                            // Keeps the snapshot in step with the chip, so later steps see it as
                            // unlocked.
                            efuse.IsChipLock = ViewModel.IsChipLock;
                            msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁成功！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock successfully!";
                        }
                        Log(msg);
                        if (!ok) return false;
                    }
                    
                }
            }

            // Compared with the starting snapshot, so FlashEncrypt is only called when the request
            // differs from the chip.
            if (efuse.IsEncryptFlash != ViewModel.IsEncryptFlash)
            {
                ok = Board.FlashEncrypt(ViewModel.IsEncryptFlash, false);
                if (!ok)
                {
                    msg = WorkOnBoards.isChinese ? (ViewModel.IsEncryptFlash ? "加密" : "解密") + "Flash失败！" : (ViewModel.IsEncryptFlash ? "Encryption" : "Decryption") + " of Flash failed!";
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? (ViewModel.IsEncryptFlash ? "加密" : "解密") + "Flash成功！" : (ViewModel.IsEncryptFlash ? "Encryption" : "Decryption") + " of Flash successfully!";
                }
                Log(msg);
                if (!ok) return false;
            }
            
            // The merged buffer is discarded, since CheckEFUSE does its own read and write.
            ok = CheckEFUSE(efuse, out msg, out _);
            if (!ok)
            {
                Board_OnFlashProc(ok ? OPSTA.OK : OPSTA.FAIL, msg, 1.0, 1.0);
                Log(msg);
                return false;
            }
            // Locking comes after the EFUSE write. Lock(true) is called whenever a lock is
            // requested, even if the chip was already locked.
            if(!ViewModel.IsEnableSafe)
            {
                if (ViewModel.IsChipLock)
                {
                    
                    ok = Board.Lock(ViewModel.IsChipLock);
                    if (!ok)
                    {
                        ViewModel.IsChipLock = efuse.IsChipLock;
                        msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁失败！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock failed!";
                    }
                    else
                    {
                        efuse.IsChipLock = ViewModel.IsChipLock;
                        msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁成功！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock successfully!";
                    }
                    Log(msg);
                    if (!ok) return false;
                }
            }
        } while (false);
        
        return ok;
    }
    /// <summary>
    /// Variant that treats ViewModel.EFUSE, filled by ReadConfig(out byte[]), as the stored state
    /// and builds the EFUSE bytes itself. Unlike CheckEFUSE, it accepts an unchanged stored
    /// UserData and an empty key array, and silently keeps flag bits already set. It also skips the
    /// safe-enable consistency rules and always writes the 64 bytes.
    /// </summary>
    async Task<bool> WriteConfigAsyncEx()
    {
        string msg = "";
        byte[] data = null;
        bool ok = false;

        do
        {
            if (!ViewModel.IsEnableSafe)
            {
                if (!ViewModel.IsChipLock)
                {
                    // Only the confirmation depends on the chip being locked; Lock(false) below
                    // runs whenever an unlocked chip is requested.
                    if (!ViewModel.IsChipLock && ViewModel.EFUSE.IsChipLock == true)
                    {
                        await Dispatcher.UIThread.Invoke(async () =>
                        {
                            var confirmationBox = MessageBoxManager.GetMessageBoxStandard(
                                WorkOnBoards.isChinese ? "确认操作" : "Confirm operation ",
                                WorkOnBoards.isChinese ? "执行解锁操作，将会擦除Flash，是否继续?" : "Executing the unlock operation will erase Flash. Do you want to continue?",
                                ButtonEnum.YesNo, Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen
                                );

                            ButtonResult res = await confirmationBox.ShowWindowDialogAsync(Views.MainWindow.window);
                            if (res != ButtonResult.Yes)
                            {
                                msg = WorkOnBoards.isChinese ? "解锁失败!" : "Unlock failed!";
                                Log(msg);
                                ok = false;
                            }
                            else
                            {
                                ok = true;
                            }
                        });
                        if (!ok)
                        {
                            
                            // Restores the requested flag from the stored state and stops without
                            // touching the chip; the lambda has already logged the message.
                            ViewModel.IsChipLock = ViewModel.EFUSE.IsChipLock;
                            return false;
                        }
                       
                    }
                    ok = Board.Lock(ViewModel.IsChipLock);
                    if (!ok)
                    {
                        ViewModel.IsChipLock = ViewModel.EFUSE.IsChipLock;
                        msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁失败！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock failed!";
                    }
                    else
                    {
                        ViewModel.EFUSE.IsChipLock = ViewModel.IsChipLock;
                        msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁成功！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock successfully!";
                    }
                    Log(msg);
                    if (!ok) return false;

                }
            }

            if (ViewModel.EFUSE.IsEncryptFlash != ViewModel.IsEncryptFlash)
            {
                ok = Board.FlashEncrypt(ViewModel.IsEncryptFlash, false);
                if (!ok)
                {
                    msg = WorkOnBoards.isChinese ? (ViewModel.IsEncryptFlash ? "加密" : "解密") + "Flash失败！" : (ViewModel.IsEncryptFlash ? "Encryption" : "Decryption") + " of Flash failed!";
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? (ViewModel.IsEncryptFlash ? "加密" : "解密") + "Flash成功！" : (ViewModel.IsEncryptFlash ? "Encryption" : "Decryption") + " of Flash successfully!";
                }
                Log(msg);
                if (!ok) return false;
            }

            // Re-reads the chip and refreshes ViewModel.EFUSE, so the checks below see the state
            // after the lock and encryption changes. data becomes the buffer to merge into.
            ok = ReadConfig(out data);

            if (!ok || data == null || data.Length != 64) return false;

            if (ViewModel.BUserData != null)
            {
                if (ViewModel.BUserData.Length != 8)
                {
                    msg = WorkOnBoards.isChinese ? "UserData无效！" : "Invalid UserData!";
                    Log(msg);
                    return false;
                }
                // If the stored UserData is zero, a non-zero request goes into bytes 0-7. If it is
                // non-zero, the request passes only when it is identical.
                if (ViewModel.EFUSE.UserData.SequenceEqual(new byte[8]))
                {
                    if (!ViewModel.BUserData.SequenceEqual(new byte[8]))
                    {
                        Array.Copy(ViewModel.BUserData, data, ViewModel.BUserData.Length);
                    }
                }
                else if (!ViewModel.BUserData.SequenceEqual(ViewModel.EFUSE.UserData))
                {
                    msg = WorkOnBoards.isChinese ? "UserData不允许写入！" : "UserData does not allow writing!";
                    Log(msg);
                    return false;
                }
            }

            if (ViewModel.BPrivateKey != null && ViewModel.BPrivateKey.Length == 32)
            {
                byte[] publickey = Board.GetPublicKey(ViewModel.BPrivateKey);
                if (publickey.Length == 64)
                {
                    byte[] hash = Board.GetHash(publickey);
                    if (hash.Length != 32)
                    {
                        msg = WorkOnBoards.isChinese ? "hash无效！" : "Invalid hash!";
                        Log(msg);
                        return false;
                    }

                    if (ViewModel.EFUSE.PublicHash.SequenceEqual(new byte[32]))
                    {
                        Array.Copy(hash, 0, data, 30, hash.Length);
                    }
                    else if (!ViewModel.EFUSE.PublicHash.SequenceEqual(hash))
                    {
                        msg = WorkOnBoards.isChinese ? "芯片已经存在不同的hash，是否继续修改！" : "The chip already has different hashes. Do you want to continue modifying it!";
                        Log(msg);
                        return false;
                    }

                }
                else
                {
                    msg = WorkOnBoards.isChinese ? "publickey无效！" : "Invalid publickey!";
                    Log(msg);
                    return false;
                }

            }
            else
            {
                // Null and zero-length keys skip the hash step; any other length is refused.
                if (ViewModel.BPrivateKey != null && ViewModel.BPrivateKey.Length != 0)
                {
                    msg = WorkOnBoards.isChinese ? "密钥无效！" : "Invalid privateKey!";
                    Log(msg);
                    return false;
                }
            }

            // Each bit is ORed only while still clear, so a set bit stays set whatever is
            // requested, and a clear bit takes the request. For example, data[62] = 0x01 with
            // IsCloseSWD gives 0x03.
            if ((data[62] & 0x01) == 0)
            {
                data[62] = (byte)(data[62] | (byte)(ViewModel.IsEnableSafe ? 1 : 0));
            }
            if ((data[62] & 0x02) == 0)
            {
                data[62] = (byte)(data[62] | (byte)((ViewModel.IsCloseSWD ? 1 : 0) << 1));
            }
            if ((data[62] & 0x04) == 0)
            {
                data[62] = (byte)(data[62] | (byte)((ViewModel.IsOpenSecureboot ? 1 : 0) << 2));
            }
            // The delay index is refused as in CheckEFUSE, so the OR below only sets the bits
            // of the requested index.
            if (ViewModel.EFUSE.FlashDelayTimeIndex > ViewModel.FlashDelayTimeIndex ||
                (ViewModel.EFUSE.FlashDelayTimeIndex == 1 && ViewModel.FlashDelayTimeIndex == 2))
            {
                msg = WorkOnBoards.isChinese ? $"Efuse区域不支持将{ViewModel.EFUSE.FlashDelayTimeIndex}改写为{ViewModel.FlashDelayTimeIndex}!" : $"The Efuse area does not support rewriting {ViewModel.EFUSE.FlashDelayTimeIndex} to {ViewModel.FlashDelayTimeIndex}!";
                Log(msg);
                return false;
            }
            // Done unconditionally; an index equal to the stored one ORs bits already present and
            // changes nothing.
            data[62] = (byte)(data[62] | (byte)(ViewModel.FlashDelayTimeIndex << 3));

            // Written even if nothing changed; a failed write returns false without a message.
            ok = Board.Write((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, data, "");
            if (!ok) return false;

            // The lock is applied last, after the write, as in WriteConfigAsync.
            if (!ViewModel.IsEnableSafe && ViewModel.IsChipLock)
            {
                ok = Board.Lock(ViewModel.IsChipLock);
                if (!ok)
                {
                    ViewModel.IsChipLock = ViewModel.EFUSE.IsChipLock;
                    msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁失败！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock failed!";
                }
                else
                {
                    ViewModel.EFUSE.IsChipLock = ViewModel.IsChipLock;
                    msg = WorkOnBoards.isChinese ? (ViewModel.IsChipLock ? "Close" : "Open") + "芯片锁成功！" : (ViewModel.IsChipLock ? "Close" : "Open") + " the chip lock successfully!";
                }
                Log(msg);
                if (!ok) return false;
            }
        } while (false);

        return ok;
    }
}
