/*
 * Shows a modal dialog asking whether data collection may be enabled, and stores the answer
 * through an RPC call. The constructor runs Initialize, which picks the product title and finds an
 * existing top-level window with that title. That window becomes the owner. ShowWindow then places
 * the dialog, disables the owner and blocks in ShowDialog. Agree or Disagree sends 1 or 0 as a
 * SetRegistryValue request and closes the dialog. The Closing handler re-enables and activates the
 * owner, undoing what ShowWindow did.
 */
using DataCollection.Rpc;
using System;
using System.Windows;
using System.Windows.Interop;
using Logging;
using System.Windows.Shell;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media;
using System.ComponentModel;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib.Utils;

namespace DataCollection
{
    /// <summary>
    /// Interaction logic for NotifierWindow.xaml
    /// </summary>
    public partial class NotifierWindow : Window
    {
        //Keep the notification settings with the corresponding window.
        private WindowInteropHelper _uwp_handler_helper;
        /// <summary>
        /// Starts as the consumer title. Initialize switches it to WINDOW_NAME_PST when
        /// ProductUtils.IsConsumer is false.
        /// </summary>
        private string _toast_title = Constants.WINDOW_NAME_LES;
        /// <summary>
        /// Handle of the owner found by title. IntPtr.Zero means none was found; ShowWindow then
        /// centres on the screen and does not disable any window.
        /// </summary>
        private IntPtr _uwp_handler = IntPtr.Zero;

        ///
        /// Constructor
        /// 

        public NotifierWindow()
        {
            InitializeComponent();
            // Hooked before Initialize so that every close, including the title-bar close button,
            // runs the owner re-enable step.
            Closing += NotifierWindow_Closing;
            Initialize();
        }

        /// <summary>
        /// Undoes the EnableWindow(false) done in ShowWindow, then brings the owner to the front so
        /// it is usable again. Exceptions are only logged and e.Cancel is never set, so the close
        /// always goes ahead.
        /// </summary>
        private void NotifierWindow_Closing(object sender, CancelEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "NotifierWindow_Closing begin");
            try
            {
                Win32Helper.EnableWindow(_uwp_handler_helper.Owner, true);
                Win32Helper.SetForegroundWindow(_uwp_handler_helper.Owner);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"NotifierWindow_Closing has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "NotifierWindow_Closing end");
        }

        ///
        /// init window setting
        /// 

        public void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                // Uses the same IsConsumer test as FindUwpWindow, so the label always names the
                // window that is searched for and owned.
                if (!ProductUtils.IsConsumer())
                {
                    _toast_title = Constants.WINDOW_NAME_PST;
                }
                LableTitle.Content = _toast_title;
                ShowActivated = true;
                // WindowInteropHelper lets a native window handle be set as the owner of this WPF
                // window, which keeps the dialog above that window.
                _uwp_handler_helper = new WindowInteropHelper(this);
                _uwp_handler = FindUwpWindow();
                if (_uwp_handler != IntPtr.Zero)
                {
                    _uwp_handler_helper.Owner = _uwp_handler;
                }
                else
                {
                    // set to default
                    _uwp_handler_helper.Owner = IntPtr.Zero;
                }
                // Provisional position centred on the primary screen, using the Width and Height
                // from the XAML. For example, a 1920-wide screen and a 400-wide window give Left =
                // 960 - 200 = 760. ShowWindow later centres over the owner or sets CenterScreen.
                Left = (SystemParameters.PrimaryScreenWidth / 2) - (Width / 2);
                Top = (SystemParameters.PrimaryScreenHeight / 2) - (Height / 2);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        /// <summary>
        /// プライバシー ポリシーへのリンク
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "Hyperlink_Click begin");
            try
            {
                // The link follows the same product choice as the title. UseShellExecute makes the
                // system open the link with its registered handler instead of treating it as a
                // program path. If that fails, the error is only logged.
                ProcessStartInfo psi = new ProcessStartInfo(ProductUtils.IsConsumer() ? Constants.LES_PRIVACYPOLICY_LINK : Constants.PST_PRIVACYPOLICY_LINK)
                {
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Hyperlink_Click has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "Hyperlink_Click end");
        }

        /// <summary>
        /// 同意ボタンの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "Agree_Click begin");
            try
            {
                // Writes 1 before closing. SetEnable catches its own errors, so the dialog still
                // closes when the RPC write fails.
                SetEnable(1);
                Close();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Agree_Click has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "Agree_Click end");
        }

        /// <summary>
        /// 同バンボタンの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Disagree_Click(object sender, RoutedEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "Disagree_Click begin");
            try
            {
                // Writes 0 before closing. As with Agree_Click, a failed write does not keep the
                // dialog open.
                SetEnable(0);
                Close();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Disagree_Click has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "Disagree_Click end");
        }

        /// <summary>
        /// 同意または拒否ボタン押下後の処理
        /// </summary>
        /// <param name="val"></param>
        private void SetEnable(int val)
        {
            Logger.Log(Logger.LogSeverity.Info, "SetEnable begin");

            try
            {
                // The value is not written locally. A RegistryModel naming the HKLM key, the value
                // name "enable" and the DWORD kind is serialised to JSON. That JSON becomes the
                // payload string of an RpcRequest for contract "UwpDirect" and command
                // "SetRegistryValue", and the whole request is serialised again. The payload
                // therefore travels as JSON nested inside a JSON string.
                RegistryModel registryModel = new RegistryModel()
                {
                    Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\CALTETIX\DataCollection",
                    key = "enable",
                    value = val,
                    registryValueKind = Microsoft.Win32.RegistryValueKind.DWord
                };

                var args = new RpcRequest()
                {
                    contract = "UwpDirect",
                    command = "SetRegistryValue",
                    payload = JsonConvert.SerializeObject(registryModel)
                };

                var request = JsonConvert.SerializeObject(args);
                var rpcClient = new RpcClientEx();
                // A null callback means any extra responses are dropped. The returned result
                // string is discarded, and a fresh RpcClientEx is made for each call.
                rpcClient.MakeRequest(request, null);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"SetEnable has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "SetEnable end");
        }


        private void EnableLavieWiz()
        {
            Logger.Log(Logger.LogSeverity.Info, "EnableLavieWiz begin");
            try
            {
                RegistryModel registryModel = new RegistryModel()
                {
                    Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\CALTETIX\DataCollection",
                    key = "lavie_wiz_apply",
                    value = 1, // デフォルトで有効
                    registryValueKind = Microsoft.Win32.RegistryValueKind.DWord
                };

                var args = new RpcRequest()
                {
                    contract = "UwpDirect",
                    command = "SetRegistryValue",
                    payload = JsonConvert.SerializeObject(registryModel)
                };

                var request = JsonConvert.SerializeObject(args);
                var rpcClient = new RpcClientEx();
                rpcClient.MakeRequest(request, null);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"EnableLavieWiz has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "EnableLavieWiz end");
        }

        /// <summary>
        /// ウィンドウ内のマウス押下で、ウィンドウ移動を可能とする。位置のみ。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                // The drag band is the CaptionHeight of a newly created WindowChrome. Only a left
                // press within that distance of the window's top starts DragMove. Presses lower
                // down do nothing.
                WindowChrome windowChrome = new WindowChrome();
                double titlebarHeight = windowChrome.CaptionHeight;
                if (Mouse.GetPosition(this).Y <= titlebarHeight)
                {
                    this.DragMove();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        /// <summary>
        /// 親ウィンドウの中心に移動
        /// </summary>
        /// <param name="hParent"></param>
        private void SetCenterWindow(IntPtr hParent)
        {
            Logger.Log(Logger.LogSeverity.Info, "SetCenterWindow begin");
            try
            {
                // GetWindowRect returns physical pixels, while Width, Height, Left and Top are
                // device-independent units. The dialog size is therefore scaled up to pixels,
                // centred in the parent rectangle, and the result scaled back.
                DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
                RECT rcParent;
                Win32Helper.GetWindowRect(hParent, out rcParent);

                // Worked case: the parent spans 0 to 1920 pixels, Width is 400 and the scale is
                // 1.5. That gives 0 + (1920 - 600) / 2 = 660 pixels, and Left becomes 660 / 1.5 =
                // 440.
                double positionLeft = rcParent.left + (rcParent.right - rcParent.left - Width * dpiInfo.DpiScaleX) / 2.0;
                double positionTop = rcParent.top + (rcParent.bottom - rcParent.top - Height * dpiInfo.DpiScaleY) / 2.0;

                Left = positionLeft / dpiInfo.DpiScaleX;
                Top = positionTop / dpiInfo.DpiScaleY;
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"SetCenterWindow has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "SetCenterWindow end");
        }

        /// <summary>
        /// 起動本体
        /// </summary>
        public void ShowWindow()
        {
            Logger.Log(Logger.LogSeverity.Info, "ShowWindow begin");
            try
            {
                // The dialog is centred over the owner when one was found. Otherwise
                // WindowStartupLocation.CenterScreen takes effect when the dialog is shown.
                if (_uwp_handler != IntPtr.Zero)
                {
                    // LEAとPST同じパターンで（親ウィンドウの中心位置に表示）
                    SetCenterWindow(_uwp_handler);
                }
                else
                {
                    // cannot get any parent window info
                    // Location remains default (CenterScreen)
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // The owner is disabled so it takes no input while the dialog is open; the Closing
                // handler enables it again. ShowDialog blocks until the dialog closes, so
                // ShowWindow returns only after a choice is made or the dialog is closed.
                if (_uwp_handler != IntPtr.Zero)
                {
                    // LEA起動時有効
                    Win32Helper.EnableWindow(_uwp_handler_helper.Owner, false);
                    this.ShowDialog();
                }
                else
                {
                    this.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ShowWindow has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, "ShowWindow end");
        }

        /// <summary>
        /// 親ウィンドウのハンドラー取得
        /// </summary>
        /// <returns></returns>
        private IntPtr FindUwpWindow()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            // Stays IntPtr.Zero when no window has the title or when the lookup throws. Initialize
            // and ShowWindow both read that value as "no owner".
            IntPtr hWnd = IntPtr.Zero;
            try
            {
                string windowName = ProductUtils.IsConsumer() ? Constants.WINDOW_NAME_LES : Constants.WINDOW_NAME_PST;
                // The class argument is null, so the match is by window title only.
                hWnd = Win32Helper.FindWindow(null, windowName);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, $"Initialize end, handler:{hWnd}");
            return hWnd;
        }
    }
}
