/*
 * Finds the folder of the running assembly and reads the registry's Uninstall entries to detect
 * which Thunderbolt software is installed. It then writes the matching flashing tool and API DLL
 * from embedded resources into that folder. When the window loads, it starts the tool through the
 * shell and exits without waiting for it. Most failures show an error box and end the process with
 * exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace UpdFw
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// -1 means no Thunderbolt entry was found; 1 and 2 select which resource set UnpackFiles
        /// writes.
        /// </summary>
        int drvVer = -1;

        /// <summary>
        /// Folder of the executing assembly, with its trailing backslash, filled in by the
        /// constructor.
        /// </summary>
        String CurrentPath = "";
        /// <summary>
        /// Starts as a bare file name; the constructor prefixes CurrentPath, so it becomes a full
        /// path such as "C:\Tools\FlashTBT_100.exe".
        /// </summary>
        String FwUpdTool = "FlashTBT_100.exe";

        public MainWindow()
        {
            InitializeComponent();
            Assembly MyAssembly = Assembly.GetExecutingAssembly();
            CurrentPath = MyAssembly.Location;
            // Keeps everything up to and including the last backslash, e.g. "C:\Tools\UpdFw.exe"
            // becomes "C:\Tools\".
            int lastindex = CurrentPath.LastIndexOf('\\');
            CurrentPath = CurrentPath.Substring(0, lastindex + 1);
            FwUpdTool = FwUpdTool.Insert(0, CurrentPath);

            // Detection must run before UnpackFiles, whose switch reads drvVer.
            drvVer = CheckDriverVer();
            if (drvVer == -1)
            {
                MessageBox.Show("Can't found Thunderbolt software.", "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            }

            // The files are written in the constructor, so they exist before Window_Loaded
            // launches the tool.
            UnpackFiles();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The tool's exit code is not awaited, and this process ends right after the tool
            // starts, leaving it running on its own.
            LaunchApp(FwUpdTool, "");
            Environment.Exit(0);
        }

        private void SaveResourceToDisc(byte[] resource, string resourceFile)
        {
            // CreateNoWindow below would fail on an existing file, so any old copy is removed
            // first; File.Delete does not throw when the file is missing.
            File.Delete(resourceFile);
            Stream stream = new FileStream(resourceFile, FileMode.CreateNew, FileAccess.Write, FileShare.Write);
            stream.Write(resource, 0, resource.Length);
            stream.Close();
        }

        private void UnpackFiles()
        {
            try
            {
                // Only 1 or 2 can arrive here, because -1 already exits in the constructor; the
                // default branch guards any other value.
                switch (drvVer)
                {
                    case 1:
                        SaveResourceToDisc(Properties.Resource_v1.FlashTBT_100_v1, CurrentPath + "\\FlashTBT_100.exe");
                        SaveResourceToDisc(Properties.Resource_v1.FwUpdateAPI_v1, CurrentPath + "\\FwUpdateAPI.dll");
                        break;
                    case 2:
                        SaveResourceToDisc(Properties.Resource_v2.FlashTBT_100_v2, CurrentPath + "\\FlashTBT_100.exe");
                        SaveResourceToDisc(Properties.Resource_v2.FwUpdateAPI_v2, CurrentPath + "\\FwUpdateAPI.dll");
                        break;
                    default:
                        MessageBox.Show("Unknow Thunderbolt software.", "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(1);
                        break;
                }

            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException; the constructor does not catch
                // this.
                throw new Exception("Error unpacking files", ex);
            }
        }

        private int CheckDriverVer()
        {
            // Path under HKEY_LOCAL_MACHINE whose subkeys describe installed programs.
            const string UninstallRegroot = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

            int driverVer = -1;

            RegistryKey rKeyLocalMachine = Registry.LocalMachine;
            RegistryKey rKeyUninstall = null;

            try
            {
                rKeyUninstall = rKeyLocalMachine.OpenSubKey(UninstallRegroot);
                if (rKeyUninstall == null)
                {
                    MessageBox.Show("[err141]: Open Uninstall key fail.", "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(1);
                }

                string[] Subkeys = rKeyUninstall.GetSubKeyNames();
                // Only the subkey names are needed, so the key is closed at once and the variable
                // is reused for each subkey.
                rKeyUninstall.Close();
                if (Subkeys.Length < 1)
                {
                    MessageBox.Show("[err142]: Enumrate Uninstall key fail.", "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(1);
                }

                // Every matching entry overwrites driverVer, so the last match in enumeration
                // order decides the result.
                foreach (string key in Subkeys)
                {
                    string rReadSubkey;
                    string dispName;
                    string dispVer;

                    rReadSubkey = UninstallRegroot + "\\" + key;
                    try
                    {
                        rKeyUninstall = rKeyLocalMachine.OpenSubKey(rReadSubkey);
                        if (rKeyUninstall == null)
                        {
                            continue;
                        }

                        // A missing DisplayName yields ""; a non-string value makes the cast
                        // throw, and the inner catch then exits.
                        dispName = (string)rKeyUninstall.GetValue("DisplayName", "");
                        if (dispName.ToLower().Contains("thunderbolt"))
                        {
                            dispVer = (string)rKeyUninstall.GetValue("DisplayVersion", "");

                            switch (dispVer)
                            {
                                case "15.2.35.250":
                                    driverVer = 1;
                                    break;
                                case "15.3.39.250":
                                case "15.3.40.275":
                                    driverVer = 2;
                                    break;
                                default:
                                    driverVer = 2;
                                    break;
                            }
                        }
                    }
                    catch (Exception ex3)
                    {
                        MessageBox.Show("[ex324]: exception occurred. " + ex3.Message, "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(1);
                    }
                    finally
                    {
                        // Nulling after closing stops the outer finally from closing the same key
                        // again.
                        if (rKeyUninstall != null)
                        {
                            rKeyUninstall.Close();
                            rKeyUninstall = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex266]: exception occurred. " + ex.Message, "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            }
            finally
            {
                if (rKeyUninstall != null)
                {
                    rKeyUninstall.Close();
                    rKeyUninstall = null;
                }
            }

            return driverVer;
        }

        /// <summary>
        /// Starts Exe through the shell. With bWait, it blocks and returns the child's exit code.
        /// Otherwise it returns 0 if Start reported a new process and 1 if it did not. A failure to
        /// start shows an error and exits the whole process.
        /// </summary>
        public static int LaunchApp(string Exe, string strCmd, bool bWait = false)
        {
            int exitcode = 0;
            bool bResult = true;

            Process procAnother = new Process();
            ProcessStartInfo psiExec = new ProcessStartInfo();
            psiExec.FileName = Exe;
            psiExec.Arguments = strCmd;
            psiExec.CreateNoWindow = false;
            psiExec.UseShellExecute = true;
            psiExec.WindowStyle = ProcessWindowStyle.Normal;

            procAnother.StartInfo = psiExec;
            try
            {
                bResult = procAnother.Start();
                if (bWait)
                {
                    procAnother.WaitForExit();
                    exitcode = procAnother.ExitCode;
                }
                else
                {
                    exitcode = bResult ? 0 : 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launch FlashTBT_100.exe fail, " + ex.Message, "UpdFw.exe", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            }
            // This releases the Process object's resources only; the started program keeps
            // running.
            procAnother.Close();
            return exitcode;
        }
    }
}
