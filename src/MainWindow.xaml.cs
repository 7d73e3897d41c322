/*
 * Shows the window and, once it has loaded, initializes its embedded WebView2 control and then
 * points it at the app's web interface.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace FlowWrite
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The await is needed because CoreWebView2 is not usable until this initialization
			// finishes, so Navigate below would fail if called earlier.
			await this.WebView.EnsureCoreWebView2Async(null, null);
			this.WebView.CoreWebView2.Navigate("https://www.writer-app.example/ui/");
		}
	}
}
