/*
 * Shows a web page in a dialog and enables the OK button only after the user has scrolled to the
 * bottom of the page. When the window loads, it creates a WebView2 environment with its own data
 * folder, turns off the browser cache and navigates to the URL. Each completed navigation starts a
 * 300 ms timer, and each tick runs a script that tests the scroll position. Once that test passes,
 * OK is enabled and the timer stops. The system menu is removed when the window handle is created,
 * and OK and Cancel set DialogResult to true and false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace ObteRo.View.Auth;

public partial class WebPageDialogView : Window
{
  /// <summary>
  /// Polls the scroll position; it is stopped once the bottom is reached or the window closes.
  /// </summary>
  private readonly DispatcherTimer _scrollCheckTimer;
  private readonly string _url;
  /// <summary>
  /// Set while a scroll check is awaiting, so a tick that fires meanwhile returns at once instead
  /// of running a second script.
  /// </summary>
  private bool _isCheckingScroll;
  /// <summary>
  /// Index of the window style for GetWindowLong/SetWindowLong; the next constant is the style bit
  /// for the title-bar system menu.
  /// </summary>
  private const int GwlStyle = -16;
  private const int WsSysMenu = 0x00080000;

  [DllImport("user32.dll")]
  private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

  [DllImport("user32.dll")]
  private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

  public WebPageDialogView(string title, string url)
  {
    InitializeComponent();

    Title = title;
    _url = url;

    _scrollCheckTimer = new DispatcherTimer
    {
      Interval = TimeSpan.FromMilliseconds(300)
    };
    _scrollCheckTimer.Tick += ScrollCheckTimer_Tick;

    // Stops polling so no tick runs a script against the WebView of a closed window.
    Closed += (_, _) => _scrollCheckTimer.Stop();
    Loaded += WebPageDialogView_Loaded;
  }

  protected override void OnSourceInitialized(EventArgs e)
  {
    base.OnSourceInitialized(e);

    // The native handle exists only from this point on; clearing WS_SYSMENU removes the system
    // menu and, with it, the title-bar close button.
    var hwnd = new WindowInteropHelper(this).Handle;
    var style = GetWindowLong(hwnd, GwlStyle);
    SetWindowLong(hwnd, GwlStyle, style & ~WsSysMenu);
  }

  private async void WebPageDialogView_Loaded(object sender, RoutedEventArgs e)
  {
    var userDataFolder = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "QUAREFEN-ValmeLix",
      "WebView2");

    try
    {
      // Passing null as the first and third arguments selects the installed runtime and the
      // default options; only the data folder is fixed.
      var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
      await webView.EnsureCoreWebView2Async(environment);

      // The Network domain is enabled first so that setCacheDisabled takes effect, and each load
      // then fetches the page fresh.
      await webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
      await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
        "Network.setCacheDisabled",
        "{\"cacheDisabled\":true}");

      // Subscribed before Navigate so the first completion is not missed.
      webView.CoreWebView2.NavigationCompleted += (_, _) => _scrollCheckTimer.Start();
      webView.CoreWebView2.Navigate(_url);
    }
    catch (Exception)
    {
      // The page cannot be shown; OK stays disabled and the dialog is left through Cancel.
    }
  }

  private async void ScrollCheckTimer_Tick(object sender, EventArgs e)
  {
    if (_isCheckingScroll)
    {
      return;
    }

    _isCheckingScroll = true;
    try
    {
      var isScrolled = await IsScrolledToBottomAsync();
      if (!isScrolled)
      {
        return;
      }

      // OK stays enabled from here on, and stopping the timer ends all further script calls.
      btnOk.IsEnabled = true;
      _scrollCheckTimer.Stop();
    }
    finally
    {
      _isCheckingScroll = false;
    }
  }

  private async System.Threading.Tasks.Task<bool> IsScrolledToBottomAsync()
  {
    try
    {
      // The script takes the largest scrollTop and scrollHeight across body, documentElement and
      // scrollY, and allows 5 px of slack; e.g. with scrollHeight 2000, clientHeight 600 and
      // scrollTop 1396, the check is 1996 >= 1995, which is true.
      var result = await webView.CoreWebView2.ExecuteScriptAsync(
        "(function(){var body=document.body,doc=document.documentElement;var scrollTop=Math.max(body?body.scrollTop:0,doc?doc.scrollTop:0,window.scrollY||0);var scrollHeight=Math.max(body?body.scrollHeight:0,doc?doc.scrollHeight:0);var clientHeight=doc?doc.clientHeight:window.innerHeight;return (scrollTop + clientHeight >= scrollHeight - 5);})();");

      // ExecuteScriptAsync returns the result as JSON, so a boolean true arrives as the text
      // "true".
      return result == "true";
    }
    catch
    {
      // Any failure counts as not scrolled, so the timer keeps polling.
      return false;
    }
  }

  private void BtnOk_Click(object sender, RoutedEventArgs e)
  {
    DialogResult = true;
    Close();
  }

  private void BtnCancel_Click(object sender, RoutedEventArgs e)
  {
    DialogResult = false;
    Close();
  }
}
