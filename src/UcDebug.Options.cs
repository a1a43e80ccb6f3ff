/*
 * Handlers for the debug control's option widgets: security checkboxes, the flash-delay combo box,
 * hex entry for the private key and user data, UID entry, menu commands, log export and reading
 * two option bytes from the board. Each handler compares the user's pending choice in ViewModel
 * with the already-burned state in ViewModel.EFUSE. When a change is refused, it awaits a warning
 * dialog over MainWindow.window and then writes the bound ViewModel property back. Board calls
 * report through Board_OnFlashProc with OK or FAIL, and Log then records the same text.
 * CheckBox_IsCheckedChanged is the single entry that routes checkbox events to the checked or
 * unchecked handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using Ava6627DFU.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ava6627DFU;

public partial class UcDebug : UserControl
{
	/// <summary>
	/// Validates a box the user has just ticked. Some rules depend on the other pending flags and
	/// some on burned EFUSE values. A refusal clears the matching ViewModel flag only after the
	/// dialog closes, so the box stays ticked while the warning is open.
	/// </summary>
	private async void CheckBox_Checked(object? sender, RoutedEventArgs e)
	{
		if (sender is not CheckBox checkBox)
			return;

		switch (checkBox.Name)
		{
			case "CkEnableSafe":
				// When the lock bit is not burned, ticking safety drops any pending chip-lock
				// choice.
				if (ViewModel.EFUSE.IsChipLock == false && ViewModel.IsChipLock == true)
					ViewModel.IsChipLock = false;
				// The box only mirrors a safety bit that is already burned on, so no key check is
				// needed.
				if ((ViewModel.IsEnableSafe == ViewModel.EFUSE.IsEnableSafe) && ViewModel.IsEnableSafe == true)
					return;
				// Refused only when the burned PublicHash is 32 zero bytes and BPrivateKey is null
				// or not 32 bytes long. TextBox_TextChanged sets BPrivateKey to null or an empty
				// array when there is no usable key, and both fail this test.
				if ((ViewModel.EFUSE.PublicHash.SequenceEqual(new byte[32]) && (ViewModel.BPrivateKey == null || ViewModel.BPrivateKey.Length != 32)))
				{
					MessageBoxStandardParams box = new()
					{
						ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.Ok,
						ContentTitle = WorkOnBoards.isChinese ? "提示" : "Prompt",
						ContentMessage = WorkOnBoards.isChinese ? "使能安全功能应与私钥搭配使用!" : "Enabling security features should be used in conjunction with private keys!",
						Icon = MsBox.Avalonia.Enums.Icon.Warning,
						WindowStartupLocation = WindowStartupLocation.CenterOwner,
						CanResize = false,
						SizeToContent = SizeToContent.WidthAndHeight,
						ShowInCenter = true,
						Topmost = false
					};
					await MessageBoxManager.GetMessageBoxStandard(box).ShowWindowDialogAsync(MainWindow.window);
					ViewModel.IsEnableSafe = false;
					return;
				}
				break;
			case "CkOpenSecureboot":
				// The same mirror check as for safety: a secure-boot bit that is already burned
				// passes without further checks.
				if ((ViewModel.IsOpenSecureboot == ViewModel.EFUSE.IsOpenSecureboot) && ViewModel.IsOpenSecureboot == true)
					return;
				// Tests the pending IsEnableSafe, not the burned one, so safety must be ticked in
				// the same session before secure boot is accepted.
				if (ViewModel.IsEnableSafe == false)
				{
					MessageBoxStandardParams box = new()
					{
						ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.Ok,
						ContentTitle = WorkOnBoards.isChinese ? "提示" : "Prompt",
						ContentMessage = WorkOnBoards.isChinese ? "只有使能安全功能开启的情况下，开启Secureboot才有效!" : "The activation of Secureboot is only effective when the safety function is enabled!",
						Icon = MsBox.Avalonia.Enums.Icon.Warning,
						WindowStartupLocation = WindowStartupLocation.CenterOwner,
						CanResize = false,
						SizeToContent = SizeToContent.WidthAndHeight,
						ShowInCenter = true,
						Topmost = false
					};
					await MessageBoxManager.GetMessageBoxStandard(box).ShowWindowDialogAsync(MainWindow.window);
					ViewModel.IsOpenSecureboot = false;
					return;
				}
				break;
			case "CkEncryptFlash":
				// Flash encryption is refused while the burned UID is six zero bytes, whatever the
				// UID text box holds.
				if (ViewModel.EFUSE.UID.SequenceEqual(new byte[6]))
				{
					MessageBoxStandardParams box = new()
					{
						ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.Ok,
						ContentTitle = WorkOnBoards.isChinese ? "提示" : "Prompt",
						ContentMessage = WorkOnBoards.isChinese ? "加密Flash功能应与UID搭配使用，UID不能为空!" : "The encrypted Flash function should be used in conjunction with UID, which cannot be empty!",
						Icon = MsBox.Avalonia.Enums.Icon.Warning,
						WindowStartupLocation = WindowStartupLocation.CenterOwner,
						CanResize = false,
						SizeToContent = SizeToContent.WidthAndHeight,
						ShowInCenter = true,
						Topmost = false
					};
					await MessageBoxManager.GetMessageBoxStandard(box).ShowWindowDialogAsync(MainWindow.window);
					ViewModel.IsEncryptFlash = false;
					return;
				}
				break;
		}
	}

	/// <summary>
	/// Avalonia 12's CheckBox raises only IsCheckedChanged; it is passed on to the two handlers.
	/// </summary>
	private void CheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
	{
		// Both false and null (indeterminate) IsChecked values take the unchecked path.
		if (sender is CheckBox { IsChecked: true }) CheckBox_Checked(sender, e);
		else CheckBox_Unchecked(sender, e);
	}

	/// <summary>
	/// Reacts to an unticked box. Only CkEnableSafe and CkCloseSWD have behaviour here; the other
	/// cases fall through with nothing to do.
	/// </summary>
	private async void CheckBox_Unchecked(object? sender, RoutedEventArgs e)
	{
		if (sender is not CheckBox checkBox)
			return;

		string msg = string.Empty;

		switch (checkBox.Name)
		{
			case "CkEnableSafe":
				// Unticking safety withdraws pending Close SWD and secure-boot choices, because
				// they depend on it. Bits already burned are left as they are.
				if (ViewModel.EFUSE.IsCloseSWD == false && ViewModel.IsCloseSWD == true)
					ViewModel.IsCloseSWD = false;
				if (ViewModel.EFUSE.IsOpenSecureboot == false && ViewModel.IsOpenSecureboot == true)
				{
					ViewModel.IsOpenSecureboot = false;
				}
				break;
			case "CkCloseSWD":
				// When SWD closing is burned, unticking cannot clear it, so an OK/Cancel dialog
				// offers a temporary unlock instead.
				if (ViewModel.EFUSE.IsCloseSWD == true)
				{
					MessageBoxStandardParams boxParams = new()
					{
						ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.OkCancel,
						ContentTitle = WorkOnBoards.isChinese ? "提示" : "Prompt",
						ContentMessage = WorkOnBoards.isChinese ? "当前状态可临时解锁SWD，重上电之后解锁失效!" : "The current status can temporarily unlock the SWD, but unlocking will fail after charging!",
						Icon = MsBox.Avalonia.Enums.Icon.Warning,
						WindowStartupLocation = WindowStartupLocation.CenterOwner,
						CanResize = false,
						SizeToContent = SizeToContent.WidthAndHeight,
						ShowInCenter = true,
						Topmost = false
					};
					var box = MessageBoxManager.GetMessageBoxStandard(boxParams);
					var result = await box.ShowWindowDialogAsync(MainWindow.window);
					if (result == MsBox.Avalonia.Enums.ButtonResult.Ok)
					{
						// The boolean result of Board.SWDCtrl picks the status and message. On
						// failure the box is ticked again so that it matches the chip.
						if (Board.SWDCtrl(false, true))
						{
							msg = WorkOnBoards.isChinese ? "SWD临时解锁成功！" : "SWD temporarily unlocked successfully!";
							Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
						}
						else
						{
							msg = WorkOnBoards.isChinese ? "SWD临时解锁失败！" : "Temporary unlock of SWD failed!";
							Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
							ViewModel.IsCloseSWD = true;
						}
						Log(msg);
					}
					else
					{
						// On Cancel, IsCloseSWD is restored so that the box shows the burned state
						// again.
						ViewModel.IsCloseSWD = true;
					}
					return;
				}
				break;
			case "CkOpenSecureboot":
				break;
			case "CkEncryptFlash":
				break;
		}
	}

	/// <summary>
	/// Checks a new delay index against the burned one before keeping it.
	/// </summary>
	private async void ComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (sender is not ComboBox comboBox)
			return;

		// Nothing is checked when the pending index already equals the burned index, or when the
		// new selection is the burned index itself, since that is not a change.
		if (ViewModel.FlashDelayTimeIndex == ViewModel.EFUSE.FlashDelayTimeIndex || comboBox.SelectedIndex == ViewModel.EFUSE.FlashDelayTimeIndex)
			return;

		//一旦设置了Efuse区域不能被改写为0，0为手动模式
		bool allowed = true;

		// A burned delay index can only move upward, and 1 to 2 is refused as well. For example,
		// burned 2 with 1 selected is refused, burned 1 with 3 selected passes, and burned 0
		// accepts any value. A refusal is shown as a dialog and the box goes back to the burned
		// index.
		if (ViewModel.EFUSE.FlashDelayTimeIndex > comboBox.SelectedIndex) allowed = false;
		else
		{
			if (ViewModel.EFUSE.FlashDelayTimeIndex == 1 && comboBox.SelectedIndex == 2) allowed=false;
		}

		if (!allowed)
		{
			MessageBoxStandardParams boxParams = new()
			{
				ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.Ok,
				ContentTitle = WorkOnBoards.isChinese ? "提示" : "Prompt",
				ContentMessage = WorkOnBoards.isChinese ? $"Efuse区域不支持将{ViewModel.EFUSE.FlashDelayTimeIndex}改写为{comboBox.SelectedIndex}!" : $"The Efuse area does not support rewriting {ViewModel.EFUSE.FlashDelayTimeIndex} to {comboBox.SelectedIndex}!",
				Icon = MsBox.Avalonia.Enums.Icon.Warning,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				CanResize = false,
				SizeToContent = SizeToContent.WidthAndHeight,
				ShowInCenter = true,
				Topmost = false
			};
			var box = MessageBoxManager.GetMessageBoxStandard(boxParams);
			await box.ShowWindowDialogAsync(MainWindow.window);
			// Writing the burned value back moves the selection back to it.
			ViewModel.FlashDelayTimeIndex = ViewModel.EFUSE.FlashDelayTimeIndex;
		}
	}

	/// <summary>
	/// Parses hex text into byte arrays. A red or green brush marks the text as invalid or valid.
	/// </summary>
	private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
	{
		if (sender is not TextBox textBox)
			return;

		byte[] bytes = null;

		switch (textBox.Name)
		{
			case ("TxbPrivateKey"):
				// Spaces are removed only for the emptiness test. HexStrToBytes receives the
				// original string.
				string? trimmedKey = ViewModel.PrivateKey?.Replace(" ", "");
				//输入框为空
				if (!string.IsNullOrEmpty(trimmedKey))
				{
					bytes = HexConverter.HexStrToBytes(ViewModel.PrivateKey);
					// A valid key contains only hex digits and whitespace and converts to exactly
					// 32 bytes that are not all zero. Any other text is marked red.
					if (ViewModel.PrivateKey == null || !Regex.IsMatch(ViewModel.PrivateKey, @"^[a-fA-F0-9\s]+$") || bytes == null || bytes.Length != 32 || bytes.SequenceEqual(new byte[32]))
					{
						ViewModel.PrivateKeyColor = new SolidColorBrush(Colors.Red, 1);
						// In key-file mode only the colour changes, and BPrivateKey is left for
						// the file path to supply.
						if (!ViewModel.IsUsePrivateKeyPath)
						{
							Log(WorkOnBoards.isChinese ? $"密钥加载失败！" : $"Key loading failed!");
							// Invalid text stores an empty array and an empty box stores null.
							// CheckBox_Checked treats both as no key.
							ViewModel.BPrivateKey = new byte[0];
						}
					}
					else
					{
						ViewModel.PrivateKeyColor = new SolidColorBrush(Colors.Green, 1);
						if (!ViewModel.IsUsePrivateKeyPath)
						{
							Log(WorkOnBoards.isChinese ? $"密钥加载成功！" : $"Key loaded successfully!");
							ViewModel.BPrivateKey = bytes;
						}
					}
				}
				else
				{
					// An empty box counts as valid (green), because no key is also an accepted
					// state.
					ViewModel.PrivateKeyColor = new SolidColorBrush(Colors.Green, 1);
					if (!ViewModel.IsUsePrivateKeyPath)
						ViewModel.BPrivateKey = null;
				}
				break;
			case ("TxbUserData"):
				string? trimmedUserData = ViewModel.UserData?.Replace(" ", "");
				//输入框为空
				if (!string.IsNullOrEmpty(trimmedUserData))
				{
					bytes = HexConverter.HexStrToBytes(ViewModel.UserData);
					// User data must convert to exactly 8 bytes. Unlike the key, all zeros is
					// accepted here.
					if (ViewModel.UserData == null || !Regex.IsMatch(ViewModel.UserData, @"^[a-fA-F0-9\s]+$") || bytes == null || bytes.Length != 8)
					{
						ViewModel.UserDataColor = new SolidColorBrush(Colors.Red, 1);
						// Invalid user data leaves an empty array, which is distinct from the null
						// stored for an empty box.
						ViewModel.BUserData = new byte[0];
					}
					else
					{
						ViewModel.UserDataColor = new SolidColorBrush(Colors.Green, 1);
						ViewModel.BUserData = bytes;
					}
				}
				else
				{
					ViewModel.UserDataColor = new SolidColorBrush(Colors.Green, 1);
					ViewModel.BUserData = null;
				}
				break;
		}
	}

	/// <summary>
	/// Checks the UID text and, only when it is valid, stores its numeric value in UUID.
	/// </summary>
	private void MaskedTextBox_TextChanged(object? sender, TextChangedEventArgs e)
	{
		if (sender is not MaskedTextBox maskedTextBox)
			return;
		string macPattern = @"^([0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2})$";
		Regex regex = new Regex(macPattern, RegexOptions.IgnoreCase);
		bool isValid = false;

		// After spaces are removed, the text must be six colon-separated pairs of hex digits, for
		// example 01:23:45:67:89:AB. A null UID is rejected.
		if (ViewModel.UID == null || !regex.IsMatch(ViewModel.UID.Replace(" ", "")))
		{
			ViewModel.UIDColor = new SolidColorBrush(Colors.Red, 1);
			isValid = false;
		}
		else
		{
			// The colons are stripped, the bytes are converted to a ulong by HexConverter.ToValue,
			// and the result is stored in UUID. The UID text itself is left unchanged.
			ulong uuid = HexConverter.ToValue(HexConverter.HexStrToBytes(ViewModel.UID.Replace(":", "")));
			ViewModel.UIDColor = new SolidColorBrush(Colors.Green, 1);
			ViewModel.UUID = uuid;
			isValid = true;
		}
		// BtnWriteConfig is enabled only while the UID text is valid, so configuration cannot be
		// written with a malformed UID.
		BtnWriteConfig.IsEnabled = isValid;
	}

	/// <summary>
	/// Runs the board command named by the menu item. Each command reports through
	/// Board_OnFlashProc and Log.
	/// </summary>
	private async void ButtonOther_Click(object? sender, RoutedEventArgs e)
	{
		if (sender is not MenuItem menuItem)
			return;
		string msg = string.Empty;
		bool ok = false;

		switch (menuItem.Name)
		{
			case "MenuReadInfo":
				ok = Board.GetInfo();
				if (ok)
				{
					msg = WorkOnBoards.isChinese ? "获取芯片信息成功！" : "Successfully obtained chip information!";
					// On success, DevVer and FlashID are appended as eight-digit hex values after
					// the other device fields.
					msg += $" InfoVer:{Board.deviceInfo.InfoVer}, RomVer:{Board.deviceInfo.RomVer}, RootStatus:{Board.deviceInfo.RootStatus}, " +
							$"SwdStatus:{Board.deviceInfo.SwdStatus}, DevVer:{Board.deviceInfo.DevVer:X8}, FlashId:{Board.deviceInfo.FlashID:X8}, Feature:{Board.deviceInfo.Feature}";
					Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
				}
				else
				{
					msg = WorkOnBoards.isChinese ? "获取芯片信息失败！" : "Failed to obtain chip information!";
					Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
				}
				Log(msg);
				break;
			case "MenuReboot":
				ok = Board.Reboot();
				if (ok)
				{
					msg = WorkOnBoards.isChinese ? "Reboot ROM成功！" : "Reboot ROM successful!";
					Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
				}
				else
				{
					msg = WorkOnBoards.isChinese ? "Reboot ROM失败！" : "Reboot ROM failed!";
					Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
				}
				Log(msg);
				break;
			case "MenuRebootApp":
				//查找一下下载项的APP文件，获取对应的地址信息做RebootAPP
				for (int n = 0; n < ViewModel.DownloadFiles.Count; n++)
				{
					// Every APP entry in DownloadFiles triggers its own reboot at that entry's
					// address, each with its own message. With no APP entry, nothing is sent and
					// nothing is logged.
					if (ViewModel.DownloadFiles[n].Type == FileDetailType.APP)
					{
						ok = Board.Reboot(ViewModel.DownloadFiles[n].Address);
						if (ok)
						{
							msg = WorkOnBoards.isChinese ? "Reboot App成功！" : "Reboot App successful!";
							Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
						}
						else
						{
							msg = WorkOnBoards.isChinese ? "Reboot App失败！" : "Reboot App failed!";
							Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
						}
						Log(msg);
					}
				}
				break;
			case "MenuExportLog":
				await ExportLog();
				break;
			case "MenuLockChip":
				ok = Board.Lock(true);
				if (ok)
				{
					msg = WorkOnBoards.isChinese ? "芯片加锁成功!" : "The chip lock successfully!";
					Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
				}
				else
				{
					msg = WorkOnBoards.isChinese ? "芯片加锁失败!" : "The chip lock failed!";
					Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
				}
				Log(msg);
				break;
			case "MenuUnlockChip":
				//解锁需要对话框确认下，以免用户误触点击了解锁按钮
				await Dispatcher.UIThread.Invoke(
					async () =>
					{
						//提示是否确认解锁
						MessageBoxStandardParams boxParams = new()
						{
							ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.OkCancel,
							ContentTitle = WorkOnBoards.isChinese ? "操作提示" : "Operation tips",
							ContentMessage = WorkOnBoards.isChinese ? "解锁只能防止进一步写入！如果想全面擦除芯片，请下载空固件！" : "Unlocking only prevents further writing! If you want to completely erase the chip, please download the null firmware!",
							Icon = MsBox.Avalonia.Enums.Icon.Warning,
							WindowStartupLocation = WindowStartupLocation.CenterOwner,
							CanResize = false,
							SizeToContent = SizeToContent.WidthAndHeight,
							ShowInCenter = true,
							Topmost = false
						};
						var box = MessageBoxManager.GetMessageBoxStandard(boxParams);
						var result = await box.ShowWindowDialogAsync(MainWindow.window);
						// The lambda sets the outer ok flag. It is awaited before that flag is
						// tested below.
						ok = result == MsBox.Avalonia.Enums.ButtonResult.Ok;
					});
				// Board.Lock(false) is sent only when the user confirmed with OK.
				if (ok)
				{
					ok = Board.Lock(false);
					if (ok)
					{
						msg = WorkOnBoards.isChinese ? "解锁成功!" : "Unlocked successfully!";
						Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
					}
					else
					{
						msg = WorkOnBoards.isChinese ? "解锁失败!" : "Unlock failed!";
						Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
					}
					Log(msg);
				}
				break;
		}
	}

	/// <summary>
	/// Clicking a cell whose content is a CheckBox toggles it directly. An indeterminate (null)
	/// value stays null, because negating a null bool? gives null.
	/// </summary>
	private void DataGrid_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
	{
		// 确保是 CheckBox 的单元格
		if (e.Cell.Content is CheckBox checkBox)
		{
			// 切换 CheckBox 的状态
			checkBox.IsChecked = !checkBox.IsChecked;
		}
	}

	/// <summary>
	/// Writes each entry of ViewModel.Logs as its own line to a .txt file the user picks. A null or
	/// empty log list instead gives a failure entry and a dialog.
	/// </summary>
	private async Task ExportLog()
	{
		if(ViewModel.Logs != null && ViewModel.Logs.Count > 0)
		{
			// 获取 StorageProvider
			var topLevel = TopLevel.GetTopLevel(this);
			// Without a top-level window there is no StorageProvider, so the export stops without
			// a message.
			if (topLevel == null) return;

			var storageProvider = topLevel.StorageProvider;

			// 定义文件保存选项
			var saveOptions = new FilePickerSaveOptions
			{
				Title = "Save Text File",
				FileTypeChoices =
				[
					new FilePickerFileType("Text Files")
					{
						Patterns = new[] { "*.txt" }
					}
				],
				SuggestedFileName = "Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
			};

			// 显示文件保存对话框
			var file = await storageProvider.SaveFilePickerAsync(saveOptions);

			// A null file means the user closed the picker without choosing one, so nothing is
			// written or logged.
			if (file != null)
			{
				Log(WorkOnBoards.isChinese ? $"开始导出..." : $"Start exporting...");
				// 保存文件内容
				await using var stream = await file.OpenWriteAsync();
				// The writer is disposed at the end of its block, before the outer await using, so
				// buffered lines are flushed before the stream is released.
				using (StreamWriter writer = new(stream))
				{
					for (int i = 0; i < ViewModel.Logs.Count; i++)
					{
						await writer.WriteLineAsync(ViewModel.Logs[i]);
					};
				}

				// The success entry is written only after every log line has been written.
				Log(WorkOnBoards.isChinese ? $"文件保存成功！Path: " + file.Path.AbsolutePath : $"File saved successfully! Path: " + file.Path.AbsolutePath);
			}
		}
		else
		{
			// When the log is empty, a failure entry is added to the same log, and a modal dialog
			// centred on the screen explains it.
			Log(WorkOnBoards.isChinese ? $"文件保存失败！读取数据为空。" : $"File save failed! The read data is empty.");

			var box = MessageBoxManager.GetMessageBoxStandard(
										WorkOnBoards.isChinese ? "操作提示" : "Operation tips",
										WorkOnBoards.isChinese ? "文件保存失败！读取数据为空。" : "File save failed! The read data is empty.",
										ButtonEnum.Ok,
										MsBox.Avalonia.Enums.Icon.None,
										windowStartupLocation: WindowStartupLocation.CenterScreen);

			await box.ShowWindowDialogAsync(MainWindow.window);
		}
	}

	/// <summary>
	/// Reads two option bytes at 0x404000 and copies them into EFUSE. A failed read or a wrong
	/// length returns false and leaves EFUSE unchanged.
	/// </summary>
	private bool ReadOption()
	{
		bool result = false;
		byte[] optionBytes;

		result = Board.Read(0x404000, 2, out optionBytes);
		if (!result || optionBytes == null || optionBytes.Length != 2)
			return false;
		else
		{
			// Any value other than 0xFF in byte 0 marks the chip as locked, and any value other
			// than 0xFF in byte 1 marks flash encryption as on. For example, bytes FF 00 give
			// unlocked and encrypted.
			ViewModel.EFUSE.IsChipLock = (optionBytes[0] != 0xFF);
			ViewModel.EFUSE.IsEncryptFlash = (optionBytes[1] != 0xFF);
			return true;
		}
	}
}
