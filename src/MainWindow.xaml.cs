/*
 * Starts the installer download when the window loads, mirrors status and progress from Utils,
 * closes once the installer is launched, and on any failure shows a button that opens the
 * standalone download instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EpicPenWebInstaller;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Dragging with the left button anywhere on the grid moves the window.
    /// </summary>
    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            this.DragMove();
        }
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The UUID is saved first, so a failure here also lands in the catch and skips the
            // download.
            await Utils.TrySaveUUID();
            await Utils.DownloadAndRunLatestInstaller(status =>
            {
                if (status == Utils.InstallerDownloadStatus.Requested)
                {
                    statusTextBlock.Text = "Getting things ready...";
                } else if (status == Utils.InstallerDownloadStatus.Downloading)
                {
                    statusTextBlock.Text = "Getting things ready...";
                } else if (status == Utils.InstallerDownloadStatus.Completed)
                {
                    this.Close();
                }
            }, (progress) => {
                // Progress arrives as a fraction from 0.1 to 1.0 and is scaled by 100 for the bar.
                this.progressBar.Value = progress * 100;
            });
        }
        catch (Exception)
        {
            statusTextBlock.Text = "There was an error downloading the installer files.";
            downloadOfflineInstallerButton.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Hidden;
        }
    }

    private void downloadOfflineInstallerButton_Click(object sender, RoutedEventArgs e)
    {
        Utils.DownloadStandaloneInstallerManually();
        this.Close();
    }
}
