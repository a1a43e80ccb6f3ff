/*
 * Lets the user type a private key as hex text and save it to a .key file. The text-changed
 * handler checks each edit, colors the box green or red, stores the parsed bytes in BPrivateKey
 * and enables the create button only while the key is valid. The click handler reads that shared
 * field after the save dialog closes. It reports the outcome in English or Chinese depending on
 * WorkOnBoards.isChinese.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;

using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using MsBox.Avalonia;

namespace Ava6627DFU
{
    public partial class WinKey : Window
    {
        /// <summary>
        /// Holds the last valid key parsed from the text box, or null whenever the current text
        /// fails the check; the save handler reads it.
        /// </summary>
        byte[] BPrivateKey = null;
        public WinKey()
        {
            InitializeComponent();
        }

        private void TxbPrivatekey_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            byte[] keyBytes = null;
            switch (textBox.Name)
            {
                case nameof(TxbPrivatekey):
                    keyBytes = HexConverter.HexStrToBytes(textBox.Text);
                    // Accepts only text made of hex digits and whitespace, at least one character,
                    // that converts to exactly 32 bytes not all zero; any other text clears the
                    // key and disables saving.
                    if (textBox.Text != null && Regex.IsMatch(textBox.Text, "^[a-fA-F0-9\\s]+$") && keyBytes != null && keyBytes.Length == 32 && !keyBytes.SequenceEqual(new byte[32]))
                    {
                        textBox.Foreground = new SolidColorBrush(Colors.Green);
                        BPrivateKey = keyBytes;
                        BtnCreate.IsEnabled = true;
                    }
                    else
                    {
                        textBox.Foreground = new SolidColorBrush(Colors.Red);
                        BPrivateKey = null;
                        BtnCreate.IsEnabled = false;
                    }
                    break;
            }
        }

        private async void BtnCreate_Click(object? sender, RoutedEventArgs e)
        {
            string msg = string.Empty;
            try
            {
                TopLevel topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null) return;
                var storageProvider = topLevel.StorageProvider;
                var options = new FilePickerSaveOptions
                {
                    Title = "Save bin File",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("Binaries Files") { Patterns = new[] { "*.key"} }
                    },
                    SuggestedFileName = $"Privatekey_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".key",
                };
                // Returns null when the user cancels the dialog, and then no message is shown.
                var file = await storageProvider.SaveFilePickerAsync(options);
                if (file != null && !string.IsNullOrEmpty(file?.Path.AbsolutePath))
                {
                    // The key is checked again because edits made while the dialog was open can
                    // set it back to null.
                    if (BPrivateKey != null && BPrivateKey.Length == 32)
                    {
                        AppSettings.Save(file.Path.LocalPath, BPrivateKey, true);
                        msg = WorkOnBoards.isChinese ? ("文件保存成功！" + file.Path.LocalPath) : ("File saved successfully! " + file.Path.LocalPath);
                    }
                    else
                    {
                        msg = WorkOnBoards.isChinese ? "文件保存失败！数据为空。" : "Save failed! The data is empty.";
                    }

                    await MessageBoxManager.GetMessageBoxStandard(WorkOnBoards.isChinese ? "操作提示" : "Operation prompt", msg).ShowAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors from the dialog or from the save call end up here and are shown in the
                // same kind of prompt box.
                msg = WorkOnBoards.isChinese ? ("文件保存失败！err: " + ex.Message) : ("File save failed! err: " + ex.Message);
                await MessageBoxManager.GetMessageBoxStandard(WorkOnBoards.isChinese ? "操作提示" : "Operation prompt", msg).ShowAsync();
            }
        }
    }
}
