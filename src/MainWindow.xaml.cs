using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using dlss_updater.Services;

namespace dlss_updater
{
    /// <summary>
    /// The one window: picks a game folder, lists its DLSS files and backups, and runs the update,
    /// restore and delete jobs on them.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly string[] DllNames = { "nvngx_dlss.dll", "nvngx_dlssd.dll", "nvngx_dlssg.dll" };

        private string selectedFolder;
        private List<ScannedFile> dllFiles = new List<ScannedFile>();
        private List<ScannedFile> backupFiles = new List<ScannedFile>();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string folder = FolderPicker.PickFolder(new WindowInteropHelper(this).Handle);

            // A cancelled dialog leaves the current folder and both lists as they are.
            if (folder == null)
            {
                return;
            }

            selectedFolder = folder;
            FolderText.Text = folder;
            ScanFolder();
        }

        private void ScanFolder()
        {
            List<string> warningPaths = new List<string>();
            List<ScannedFile> foundDlls = new List<ScannedFile>();

            foreach (string dllName in DllNames)
            {
                foundDlls.AddRange(FolderScanner.FindFiles(selectedFolder, dllName, warningPaths));
            }

            dllFiles = foundDlls;
            backupFiles = BackupScanner.FindBackupFiles(selectedFolder, warningPaths);
            DllList.ItemsSource = dllFiles;
            BackupList.ItemsSource = backupFiles;

            // Every scan of a DLL name walks the same folders, and a folder can fail twice in one
            // walk, so each unreadable folder is named only once.
            if (warningPaths.Count > 0)
            {
                MessageBox.Show(
                    this,
                    "These folders could not be read:" + Environment.NewLine + string.Join(Environment.NewLine, warningPaths.Distinct(StringComparer.OrdinalIgnoreCase)),
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The buttons stay disabled until the run ends, so no second run can start meanwhile.
            ActionsPanel.IsEnabled = false;

            try
            {
                Progress<string> progress = new Progress<string>(message => StatusText.Text = message);
                DlssUpdateResult result = await GameFolderUpdateService.UpdateAsync(dllFiles, OverwriteBackupsCheckBox.IsChecked == true, progress);
                StatusText.Text = string.Empty;
                MessageBox.Show(this, result.GetSummary(), Title);
            }
            catch (Exception ex)
            {
                // A manifest that can't be fetched or read ends the whole run.
                StatusText.Text = string.Empty;
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ActionsPanel.IsEnabled = true;
            }

            ScanFolder();
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            BackupOperationResult result = BackupArchiveService.RestoreLatestBackups(backupFiles);
            MessageBox.Show(this, result.GetSummary(true), Title);
            ScanFolder();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            BackupOperationResult result = BackupArchiveService.DeleteBackups(backupFiles);
            MessageBox.Show(this, result.GetSummary(false), Title);
            ScanFolder();
        }
    }
}
