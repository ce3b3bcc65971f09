using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace RalraTro
{
    public partial class MainWindow : Window
    {
        private bool closeCompleted;

        private bool isupdatingfromold;

        public MainWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            try
            {
                // Running instances are killed so their files are not locked during the delete and
                // download that follow.
                Process[] processes = Process.GetProcessesByName("Illusion");
                foreach (Process process in processes)
                {
                    process.Kill();
                }
            }
            catch
            {
            }
            // Gives the killed processes time to exit and release their file handles before
            // deletion.
            Thread.Sleep(2000);
            try
            {
                if (File.Exists("Illusion.exe"))
                {
                    // The flag is set before the delete, so a delete that throws still selects the
                    // download beside the launcher.
                    isupdatingfromold = true;
                    File.Delete("Illusion.exe");
                }
            }
            catch
            {
                MessageBox.Show("Illusion is still running, click ok to try again!");
            }
            try
            {
                DirectoryInfo di = new DirectoryInfo("Illusion");
                FileInfo[] files = di.GetFiles();
                foreach (FileInfo file in files)
                {
                    file.Delete();
                }
                // Only top-level files were removed, and a non-recursive Directory.Delete throws
                // if anything remains; the empty catch then leaves the folder in place.
                if (Directory.Exists("Illusion"))
                {
                    Directory.Delete("Illusion");
                }
            }
            catch
            {
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ProgressBar_Loaded(object sender, RoutedEventArgs e)
        {
            // The target path matches the layout found at startup: beside the launcher if the exe
            // was there, otherwise inside the Illusion folder, which is created first.
            if (isupdatingfromold)
            {
                Thread thread = new Thread((ThreadStart)delegate
                {
                    WebClient webClient = new WebClient();
                    webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
                    webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
                    webClient.DownloadFileAsync(new Uri("https://updates.example/latest/Illusion.exe"), "Illusion.exe");
                });
                thread.Start();
            }
            else
            {
                Directory.CreateDirectory("Illusion");
                Thread thread = new Thread((ThreadStart)delegate
                {
                    WebClient webClient = new WebClient();
                    webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
                    webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
                    webClient.DownloadFileAsync(new Uri("https://updates.example/latest/Illusion.exe"), "Illusion\\Illusion.exe");
                });
                thread.Start();
            }
        }

        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient events can arrive off the UI thread, so controls are only touched through
            // the dispatcher.
            Dispatcher.Invoke(delegate
            {
                double received = e.BytesReceived;
                double total = e.TotalBytesToReceive;
                double percent = received / total * 100.0;
                prog.Content = "Downloaded " + e.BytesReceived + " of " + e.TotalBytesToReceive;
                // TotalBytesToReceive is -1 when no length is known, so the bar is left unchanged;
                // 512 of 2048 bytes gives 25.
                if (total > 0)
                {
                    bar.Value = Math.Truncate(percent);
                }
            });
        }

        private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Dispatcher.Invoke(delegate
            {
                if (e.Error != null)
                {
                    title.Content = "Download failed!";
                    MessageBox.Show("Illusion could not be downloaded: " + e.Error.Message);
                    // Exit ends the process here, so a failed download never launches anything.
                    Environment.Exit(1);
                }
                title.Content = "Illusion Downloaded!";
                if (isupdatingfromold)
                {
                    Process.Start("Illusion.exe");
                }
                else
                {
                    // Makes the relative "Illusion.exe" resolve inside the folder, and the started
                    // process inherits this working directory.
                    Directory.SetCurrentDirectory("Illusion");
                    Process.Start("Illusion.exe");
                }
                Environment.Exit(0);
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The first close request is cancelled so the fade-out can play; once CloseWindow sets
            // the flag, later closes are not cancelled.
            if (!closeCompleted)
            {
                ((Storyboard)FindResource("FormFadeOut")).Begin(this);
                e.Cancel = true;
            }
        }

        private void CloseWindow(object sender, EventArgs e)
        {
            closeCompleted = true;
            Environment.Exit(0);
        }
    }
}
