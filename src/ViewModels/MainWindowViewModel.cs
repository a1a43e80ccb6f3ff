/*
 * Main window state: the selected tab index, a language flag, a settings file path, and the debug
 * and multi view models.
 */
namespace Ava6627DFU.ViewModels {
 public class MainWindowViewModel : ViewModelBase {
  public int TabIndex { get; set; } = 0;
  public UcDebugViewModel DebugConfig { get; set; } = new();
  public UcMultiViewModel MultiDFU { get; set; } = new();
  /// <summary>
  /// Plain string concatenation adds no separator, so App.BaseDirectory must already end with one.
  /// </summary>
  public string cfgfile = App.BaseDirectory + "SysParam.cfg";
  public bool IsChinese { get; set; } = true;
  public MainWindowViewModel () {
   // Init is passed 4 at construction.
   MultiDFU.Init(4);
  }
 }
}
