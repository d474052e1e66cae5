/*
 * Backs a settings window that loads the server IP, port and panorama root directory from
 * settings.json in the working directory and shows them in three text boxes. It writes them back
 * only after the user's values pass directory, IP and port checks. The constructor fills the
 * shared settings field, the folder picker reads it, and the save handler replaces it. A
 * successful save also pushes a changed root directory into the owning MainWindow and refreshes
 * it.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using System.IO;
using System.Text.RegularExpressions;

namespace PanoramaServer
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Holds the last loaded or saved values; btnSelect_Click reads the directory from here,
        /// not from the text box.
        /// </summary>
        SettingsValue settings;
        public Settings()
        {
            InitializeComponent();

            // An empty file is created on first run so the read below always finds a file; its
            // empty content then selects the defaults branch.
            if (!File.Exists("settings.json"))
            {
                File.Create("settings.json").Close();
            }

            string json = File.ReadAllText("settings.json");

            if (json != null && json.Length > 0)
            {
                settings = JsonConvert.DeserializeObject<SettingsValue>(json);
                textBoxServerIP.Text = settings.serverIP;
                textBoxServerPort.Text = settings.serverPort;
                textBoxPanoramaDir.Text = settings.panoramaRootDir;
            }
            else
            {
                // Defaults are shown and kept in memory only; settings.json stays empty until a
                // save succeeds.
                settings = new SettingsValue();
                settings.serverIP = textBoxServerIP.Text = GFunction.GetLocalIP();

                settings.serverPort = textBoxServerPort.Text = "8090";

                settings.panoramaRootDir = textBoxPanoramaDir.Text = ".\\";
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            settings = new SettingsValue();

            settings.serverIP = textBoxServerIP.Text;
            // A blank or whitespace-only port becomes "0", which passes the 0-65535 check below.
            settings.serverPort = textBoxServerPort.Text == null ||
                textBoxServerPort.Text.Trim().Length == 0 ? "0" : textBoxServerPort.Text.Trim();

            settings.panoramaRootDir = textBoxPanoramaDir.Text.Trim();

            // Checks run directory, then IP, then port; the first failure shows its message and
            // returns with nothing written and the window left open.
            if (!Directory.Exists(settings.panoramaRootDir))
            {
                MessageBox.Show("The panorama directory does not exist!");
                return;
            }

            if (!IsIP(textBoxServerIP.Text))
            {
                MessageBox.Show("The IP is invalid!");
                return;
            }

            int port = 0;
            if (!int.TryParse(settings.serverPort,out port) || 0 > port || port > 65535)
            {
                MessageBox.Show("The Port is invalid,the value should be (0-65535)!");
                return;
            }

            string json = JsonConvert.SerializeObject(settings);

            // FileMode.Create truncates any earlier settings.json, so the file holds exactly the
            // new JSON.
            FileStream fs = new FileStream("settings.json", FileMode.Create, FileAccess.Write);

            byte[] buf = Encoding.UTF8.GetBytes(json);

            fs.Write(buf, 0, buf.Length);

            fs.Flush();
            fs.Close();

            if (this.Owner != null)
            {
                MainWindow mainWindow = this.Owner as MainWindow;
                DirectoryInfo dir = new DirectoryInfo(settings.panoramaRootDir);

                // The owner's root is replaced and its UI refreshed only when the chosen
                // directory's full path differs from it; the stored value gets a trailing
                // backslash.
                if (!dir.FullName.Equals(mainWindow.mRootDir))
                {

                    mainWindow.mRootDir = settings.panoramaRootDir + "\\";
                    mainWindow.RefreshUI();

                }

            }


            this.Close();
        }



        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.Description = "Please select the directory to save the panorama files.";

            // The dialog opens on the last loaded or saved directory; a chosen folder only changes
            // the text box, and nothing is persisted until Save.
            if (settings.panoramaRootDir != null)
            {
                folderBrowserDialog.SelectedPath = settings.panoramaRootDir;
            }

            folderBrowserDialog.ShowNewFolderButton = true;
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                textBoxPanoramaDir.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private bool IsIP(string ip)
        {

            if (string.IsNullOrEmpty(ip)) return false;

            ip = ip.Trim();

            // Four dot-separated octets, each matched as 250-255, 200-249, or 0-199 through an
            // optional leading 1 and one or two digits; 300 matches none of these, so an address
            // containing it is rejected.
            string regStr = @"^((2[0-4]\d|25[0-5]|[1]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[1]?\d\d?)$";

            return Regex.IsMatch(ip, regStr);

        }

        private void textBoxServerPort_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // && binds tighter than ||, so a digit key passes only while the box holds fewer than
            // 5 characters, whereas Back, Left and Right always pass; with 65535 typed, another
            // digit is blocked but Backspace works. Any modifier such as Shift blocks even the
            // allowed keys.
            if (((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                 && textBoxServerPort.Text.Length < 5 ||
                 e.Key == Key.Back || e.Key == Key.Left || e.Key == Key.Right
                )
            {
                if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    e.Handled = false;
                }
                else
                {
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Shape serialized to and from settings.json; the port is kept as text and parsed only when
    /// saving.
    /// </summary>
    class SettingsValue
    {
        public string serverIP { get; set; }
        public string serverPort { get; set; }
        public string panoramaRootDir { get; set; }
    }
}
