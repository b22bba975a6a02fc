using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using FastShellNative.Services;

namespace FastShellNative;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var config = new ConfigService();
        var pcId = Environment.MachineName;
        var ws = new WebSocketService(config.WebSocketUrl, pcId, config.OfflineLimit);
        var window = new WindowService(this);
        var bridge = new Bridge(webView, config, ws, new LaunchService(), window, pcId);
        await bridge.AttachAsync();

        webView.CoreWebView2.SetVirtualHostNameToFolderMapping("fastshell.local",
            Path.Combine(AppContext.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.Allow);
        webView.NavigationCompleted += (_, _) => ((App)Application.Current).Splash?.Close(TimeSpan.Zero);
        webView.CoreWebView2.Navigate("https://fastshell.local/index.html");
        window.Lock();
        ws.Start();
    }
}
