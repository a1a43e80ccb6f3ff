/*
 * Hosts the main window of the download tool. On load it restores saved settings into a shared
 * static view model, hands parts of that model to the debug and multi-device views, applies the
 * saved language and starts a USB detector. The detector's HID and serial-port events are moved
 * onto the UI thread. There a board matching one vendor/product ID pair is connected or
 * disconnected, and the port lists of both views are rebuilt. Menu items switch the language or
 * tab or open a key dialog, and closing the window stops the detector, saves the view model and
 * ends the whole process.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Ava6627DFU.Models;
using System.IO;
using Ava6627DFU.ViewModels;
using System.Linq;
using Avalonia.Threading;

namespace Ava6627DFU.Views
{
    /// <summary>
    /// MainWindow类
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 获取或设置此窗口的视图模型
        /// </summary>
        public static MainWindowViewModel ViewModel { get; set; } = new MainWindowViewModel();
        /// <summary>
        /// 获取或设置此窗口的窗口模型
        /// </summary>
        public static Window window { get; set; } = new Window();

        /// <summary>
        /// USB设备监测器
        /// </summary>
        static USB_Detector UsbMon = new USB_Detector();
        /// <summary>
        /// 当前语言设置
        /// </summary>
        string lang = "zh-CN";
        /// <summary>
        /// 可用串口列表
        /// </summary>
        List<string> PortList = new List<string>();

        /// <summary>
        /// 初始化MainWindow类的新实例
        /// </summary>
        public MainWindow()
        {
            // InitializeComponent has to run before the Loaded handler, which uses the named
            // controls TabMain, UiDebug and UiMultiDFU.
            this.InitializeComponent();

            // The Closed handler saves settings and calls Environment.Exit, so closing this window
            // ends the process, including any other window still open.
            this.Closed += MainWindow_Closed;
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// 处理窗体加载事件
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // The window is stored first so that dialogs opened later from the menu, such as the
            // key window, have this window as their owner.
            window = this;

            // 加载配置设置，并初始化视图模型
            var progSettings = AppSettings.Read<MainWindowViewModel>(ViewModel.cfgfile, true);
            // When no settings can be read, the default view model created by the static
            // initializer stays in use.
            if (progSettings != null)
            {
                // The model is replaced before DataContext and the child views are assigned, so
                // every binding uses the restored instance and not the default one.
                ViewModel = progSettings;
                // A saved entry whose path no longer exists on disk is reset to length 0, empty
                // size text, unselected and a null path, so a missing file cannot stay selected.
                // Entries that already have a null path are left as they are.
                for (int i = 0; i < ViewModel.DebugConfig.DownloadFiles.Count; i++)
                {
                    if (ViewModel.DebugConfig.DownloadFiles[i].Path != null)
                        if (!File.Exists(ViewModel.DebugConfig.DownloadFiles[i].Path))
                        {
                            ViewModel.DebugConfig.DownloadFiles[i].Length = 0;
                            ViewModel.DebugConfig.DownloadFiles[i].Size = string.Empty;
                            ViewModel.DebugConfig.DownloadFiles[i].IsSelected = false;
                            ViewModel.DebugConfig.DownloadFiles[i].Path = null;
                        }
                }
                // The multi-device download list gets the same reset for files that no longer
                // exist.
                for (int i = 0; i < ViewModel.MultiDFU.DownloadFiles.Count; i++)
                {
                    if (ViewModel.MultiDFU.DownloadFiles[i].Path != null)
                        if (!File.Exists(ViewModel.MultiDFU.DownloadFiles[i].Path))
                        {
                            ViewModel.MultiDFU.DownloadFiles[i].Length = 0;
                            ViewModel.MultiDFU.DownloadFiles[i].Size = string.Empty;
                            ViewModel.MultiDFU.DownloadFiles[i].IsSelected = false;
                            ViewModel.MultiDFU.DownloadFiles[i].Path = null;
                        }
                }
            }
            // Each tab item is made invisible, and the menu handler changes tabs by setting
            // TabMain.SelectedIndex instead.
            foreach (TabItem tabItem in TabMain.Items)
            {
                if (tabItem != null)
                {
                    tabItem.IsVisible = false;
                }
            }

            this.DataContext = ViewModel;

            // HID设备变化监测
            UsbMon.OnHidChanged += UsbMon_OnHidChanged;

            // COM口变化监测
            UsbMon.OnSPortChanged += UsbMon_OnSPortChanged;

            //启动设备变化监测
            UsbMon.Start();

            // 根据设置的语言初始化界面
            SwitchLanguage(ViewModel.IsChinese);

            // Each child view receives its part of the restored view model before its own
            // initialisation call runs.
            UiDebug.ViewModel = ViewModel.DebugConfig;
            UiDebug.Init();

            UcMultiDFU.ViewModel = ViewModel.MultiDFU;
            UiMultiDFU.InitDUT();
        }

        /// <summary>
        /// 处理窗体关闭事件
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // 停止设备监测
            UsbMon.Stop();

            // 保存当前设置到文件
            AppSettings.Save(ViewModel.cfgfile, ViewModel, true);

            // 延迟一段时间以确保资源释放完成
            Task.Delay(500).Wait(); // 单位毫秒

            // 退出应用程序
            Environment.Exit(Environment.ExitCode);
        }


        /// <summary>
        /// 处理串口变化事件
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="ports">串口列表</param>
        private void UsbMon_OnSPortChanged(object sender, List<string> ports)
        {
            // Raised on the detector's thread; the port lists are shown by the views.
            Dispatcher.UIThread.Post(RefreshPorts);
        }

        /// <summary>
        /// 处理HID设备变化事件
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="hids">HID设备列表</param>
        private void UsbMon_OnHidChanged(object sender, List<USB_DeviceInfo> hids)
        {
            // The handler ignores the hids argument and rescans UsbMon.lsHids on the UI thread for
            // VID "0483" with PID "5750".
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                bool boardFound = false;

                if (UsbMon.lsHids != null)
                {
                    if (UsbMon.lsHids.Count > 0)
                    {
                        foreach (USB_DeviceInfo hid in UsbMon.lsHids)
                        {
                            if (hid.Vid == "0483" && hid.Pid == "5750")
                            {
                                boardFound = true;
                                break;
                            }
                        }
                    }
                }
                // The board is connected or disconnected only when the state changes. If it is
                // connected but the board is gone, it is disconnected; if it is disconnected but
                // the board is present, it is connected; otherwise nothing happens. The values
                // 1155 and 22352 are 0x0483 and 0x5750 written in decimal.
                if (ViewModel.MultiDFU.IsConnectUSB == true && boardFound == false)
                {
                    UiMultiDFU.UsbHID.DisConnect(1155, 22352);
                }
                if (ViewModel.MultiDFU.IsConnectUSB == false && boardFound == true)
                {
                    UiMultiDFU.UsbHID.Connect(1155, 22352);
                }
            });

        }

        /// <summary>
        /// 刷新串口列表
        /// </summary>
        public void RefreshPorts()
        {
            // A null list from the detector leaves both views unchanged.
            if (UsbMon.lsPorts == null)
                return;
            // The lists are compared after sorting, so a change of order alone, such as [COM5,
            // COM3] against [COM3, COM5], rebuilds nothing. Because PortList starts empty, an
            // empty first report also does nothing.
            if (PortList.OrderBy(x => x).SequenceEqual(UsbMon.lsPorts.OrderBy(x => x)))
                return;
            // PortList now refers to the detector's own list object.
            PortList = UsbMon.lsPorts;

            RefreshDebugPorts();

            RefreshMultiPorts();

        }

        /// <summary>
        /// 刷新调试串口列表
        /// </summary>
        public void RefreshDebugPorts()
        {
            // The same sorted comparison against the combo box items keeps the current selection
            // untouched when only the order differs.
            if (ViewModel.DebugConfig.Ports.OrderBy(x => x).SequenceEqual(PortList.OrderBy(x => x)))
                return;

            ViewModel.DebugConfig.Ports.Clear();
            // index marks the entry to select: the current port if it is still listed, otherwise
            // the previous port, which then becomes current again. Example: ports [COM3, COM5],
            // CurrPort COM7, PrePort COM3. At i=0, COM7 is missing and PrePort matches, so index
            // becomes 0 and CurrPort becomes COM3; at i=1 the else branch copies COM3 into
            // PrePort.
            int index = -1;
            for (int i = 0; i < PortList.Count; i++)
            {
                ViewModel.DebugConfig.Ports.Add(PortList[i]);
                if (ViewModel.DebugConfig.CurrPort == PortList[i])
                    index = i;
                if (index == -1 && !PortList.Contains(ViewModel.DebugConfig.CurrPort))
                {
                    if (ViewModel.DebugConfig.PrePort == PortList[i])
                    {
                        index = i;
                        ViewModel.DebugConfig.CurrPort = ViewModel.DebugConfig.PrePort;
                    }
                }
                else
                    ViewModel.DebugConfig.PrePort = ViewModel.DebugConfig.CurrPort;
            }
            // Once the items are rebuilt, the matched port is selected and the view model is
            // handed to the debug view again. If neither the current nor the previous port was
            // found, the debug port is closed.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (index != -1)
                {
                    UiDebug.CboPort.SelectedItem = ViewModel.DebugConfig.Ports[index];
                    UiDebug.ViewModel = ViewModel.DebugConfig;
                }
                else
                    CloseDebugPort();
            });
        }

        /// <summary>
        /// 刷新串口列表
        /// </summary>
        public void RefreshMultiPorts()
        {
            // The multi-device view receives an array copy of the port list, both as its field and
            // as the argument for rebuilding its list.
            UiMultiDFU.ports = PortList.ToArray();
            UiMultiDFU.UpdatePortList(UiMultiDFU.ports);
        }

        /// <summary>
        /// 处理标签控件选择改变事件
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private void TabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is not TabControl tabControl) 
                return;
            // Index 1 is the tab that the download menu item selects, so entering it closes the
            // debug serial port.
            if(tabControl.SelectedIndex==1)
                CloseDebugPort();
        }

        /// <summary>
        /// 关闭调试端口
        /// </summary>
        private void CloseDebugPort() 
        {
            // The method returns early when the debug view is null, so nothing below runs and the
            // caption is not changed.
            if (UiDebug == null)
                return;
            if (UiDebug.Board.sPort.IsOpen == true)
                UiDebug.Board.Close();
            // This block runs only while the debug controls are enabled. The flag is then set from
            // IsOpen after the close, which makes it false once the port is shut, and a message is
            // logged in the current language.
            if (UiDebug.ViewModel.UiOperEnable==true)
            {
                UiDebug.ViewModel.UiOperEnable = UiDebug.Board.sPort.IsOpen;
                UiDebug.Log(WorkOnBoards.isChinese ? "串口关闭成功!" : "Serial port closed successfully!");
            }
            ShowOpenCaption();
        }

        /// <summary>
        /// The debug view's Open button names what it does next, in the current language: Close while the port is open.
        /// </summary>
        private void ShowOpenCaption()
        {
            // The caption shows the action the button would take next: Close while the port is
            // open and Open otherwise, in Chinese or English.
            UiDebug.BtnOpen.Content = WorkOnBoards.isChinese ? (UiDebug.Board.sPort.IsOpen ? "关闭" : "打开") : (UiDebug.Board.sPort.IsOpen ? "Close" : "Open");
        }

        /// <summary>
        /// 处理菜单项点击事件
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private async void MenuItem_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item) 
                return;
            // Every menu command is ignored while either the debug view or the multi-device view
            // has LockUI set.
            if (UiDebug.ViewModel.LockUI || UcMultiDFU.ViewModel.LockUI)
                return;
            switch (item.Name)
            {
                case "MenuLanguage": // 语言切换
                    SwitchLanguage(!ViewModel.IsChinese);
                    break;
                case "MenuDebugMode": // 切换到调试模式
                    TabMain.SelectedIndex = 0;
                    break;
                case "MenuDownloadMode": // 切换到下载模式
                    TabMain.SelectedIndex = 1;
                    break;
                // The dialog is modal and owned by the window stored in the Loaded handler; the
                // handler is async void so the await does not block the UI thread.
                case "MenuCreateKeyFile": // 创建AES-KEY文件
                    WinKey winKey = new WinKey();
                    winKey.Height = 150;
                    winKey.Width = 700;
                    await winKey.ShowDialog(MainWindow.window);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 切换语言
        /// </summary>
        /// <param name="isChinese">是否为中文</param>
        public void SwitchLanguage(bool isChinese)
        {
            // 根据用户选择设置当前语言
            ViewModel.IsChinese = isChinese;
            // The language flag is copied into two static fields that other code reads when
            // choosing message text.
            UcDUT.isChinese = ViewModel.IsChinese;
            WorkOnBoards.isChinese = ViewModel.IsChinese;

            lang = ViewModel.IsChinese ? "zh-CN" : "en-US";

            // 构建语言文件的URI
            string languageFileUri = $"avares://Ava6627DFU/Assets/Languages/{lang}.axaml";
            // The new dictionary overwrites MergedDictionaries at index 0, so the language
            // resources must stay first among the application's merged dictionaries or another
            // dictionary is replaced.
            var resourceInclude = new Avalonia.Markup.Xaml.Styling.ResourceInclude(new Uri(languageFileUri, UriKind.Absolute))
            {
                Source = new Uri(languageFileUri, UriKind.Absolute)
            };

            // 更新语言资源字典
            Avalonia.Application.Current.Resources.MergedDictionaries[0] = resourceInclude;
            // The Open/Close caption is set in code rather than taken from the resources, so it is
            // rebuilt for the new language.
            ShowOpenCaption();

            // 获取当前程序集的版本信息
            string? version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";

            // 设置窗口标题
            Title = ViewModel.IsChinese ? "6627烧录工具 V" + version + "_Beta" : "6627DownloadTool V" + version + "_Beta";
        }

        /// <summary>
        /// 退出按钮事件处理器
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private void BtnExit_Click(object? sender, RoutedEventArgs e)
        {
            // The board is disconnected before the window closes; closing then raises Closed,
            // which saves the settings and exits.
            if (ViewModel.MultiDFU.IsConnectUSB == true)
            {
                UiMultiDFU.UsbHID.DisConnect(1155, 22352);
            }
            (TopLevel.GetTopLevel(this) as Window)?.Close();
        }
    }
}
