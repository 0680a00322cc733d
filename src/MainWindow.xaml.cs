/*
 * Runs a self-updater window. On load it reads the file version of the main executable in the
 * working directory and asks the server for the latest version text through HttpController.
 * Clicking the update button compares the two as three dot-separated numbers. If the server's
 * version is higher, it downloads the zip package into up_pkg, extracts it on a background task
 * into a folder named after the version, and copies each extracted file over the matching path
 * under the app folder. It then starts the main executable and closes the window; results reach
 * the UI through the VersionInfoCur and VersionInfoNew bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ionic.Zip;
using System.ComponentModel;
using norveren.Utils;
using System.Diagnostics;

namespace norveren
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged so bindings on this window refresh, since the window is its own
        /// DataContext; does nothing when no handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Read once, when the type is first used; appPath and savePath are built from it, so every
        /// path here depends on the process's current directory at that moment.
        /// </summary>
        private static string workPath = System.Environment.CurrentDirectory;
        public string appName = "麦途智能助理";
        /// <summary>
        /// Name template: Window_Loaded prefixes appName, and the click handler replaces VERSION
        /// with the server version, so latest 1.3.0 gives appName + "_1.3.0.zip".
        /// </summary>
        public string update_pack = "_VERSION.zip";
        private string appPath = MainWindow.workPath;
        private string savePath = MainWindow.workPath + "\\up_pkg\\";
        private string cur_version = "";
        /// <summary>
        /// Latest version text from the server. It stays empty until getVersion's callback fires;
        /// clicking before then makes int.Parse throw, and the outer catch shows the failure
        /// message.
        /// </summary>
        private string VersionNumber = "";
        HttpController httpController = new HttpController();

        public string versionInfo_new = "获取中...";
        public string VersionInfoNew
        {
            get { return versionInfo_new; }
            set
            {
                versionInfo_new = value;
                OnPropertyChanged("VersionInfoNew");
            }
        }
        public string versionInfo_cur = "获取中...";
        public string VersionInfoCur { get {
                return versionInfo_cur;
            } set {
                versionInfo_cur = value;
                OnPropertyChanged("VersionInfoCur");
            } }

        /// <summary>
        /// Setting DataContext to this lets the XAML bind to VersionInfoCur and VersionInfoNew;
        /// setWindow hands this window to the HTTP helper.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            httpController.setWindow(this);
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the version resource of appName.exe in the working directory. If the file
                // is missing this throws, the error is shown, and getVersion is never called.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(MainWindow.workPath +"\\"+ appName + ".exe");
                cur_version = fileVersionInfo.FileVersion;
                VersionInfoCur = "当前版本：" + cur_version;
                // Prefixing here turns the template into appName + "_VERSION.zip", which the click
                // handler later fills in.
                update_pack = appName + update_pack;
                getVersion();
            }
            catch (System.Exception ex)
            {
                HandyControl.Controls.MessageBox.Error(ex.Message);
            }
        }

        /// <summary>
        /// Recursively collects every file under filePath, listing a folder's own files before
        /// those of its subfolders; returns an empty list when the folder does not exist.
        /// </summary>
        private static List<FileInfo> FindAllFiles(string filePath)
        {
            List<FileInfo> fileList = new List<FileInfo>();
            if (Directory.Exists(filePath))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(filePath);   //创建DirectoryInfo类的实例
                foreach (FileInfo file in directoryInfo.GetFiles())   //返回当前目录的文件
                {
                    fileList.Add(file);
                }
                foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
                {
                    fileList.AddRange(FindAllFiles(subDirectory.FullName)); //递归遍历
                }
            }
            return fileList;
        }

        private void getVersion()
        {
            // The callback stores the raw response body as the version string without trimming;
            // Dispatcher.Invoke moves the bound property update onto the UI thread.
            httpController.Get("/version.txt", null, delegate (ResponseData responseData) {
                string sVersion = responseData.response;
                VersionNumber = sVersion;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    VersionInfoNew ="最新版本:" + sVersion;
                });
            });
        }

        private void Btn_Update_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string sVersion = VersionNumber;
                string[] targetNumbers = sVersion.Split('.');
                string[] sourceNumbers = cur_version.Split('.');
                bool isNew = false; //新版本标识
                int target1 = int.Parse(targetNumbers[0]);
                int target2 = int.Parse(targetNumbers[1]);
                int target3 = int.Parse(targetNumbers[2]);
                int source1 = int.Parse(sourceNumbers[0]);
                int source2 = int.Parse(sourceNumbers[1]);
                int source3 = int.Parse(sourceNumbers[2]);
                // Compares from major to patch. With current 1.2.9 and latest 1.3.0, the majors
                // tie and 3 > 2 sets isNew; an equal or lower version leaves it false.
                if (target1 > source1)
                {
                    isNew = true;
                }
                else if (target1 == source1 && target2 > source2)
                {
                    isNew = true;
                }
                else if (target1 == source1 && target2 == source2 && target3 > source3)
                {
                    isNew = true;
                }

                if (isNew)
                {
                    update_pack = update_pack.Replace("VERSION", sVersion);
                    // The callback reports download progress to the bar; extraction starts only
                    // when it reports at least 100 and finished together.
                    httpController.download("/"+update_pack, savePath + update_pack,
                    delegate (double progress, bool isFinished) {
                        this.downloadPregress.Value = progress;
                        if (progress >= 100 && isFinished)
                        {
                            // Extraction and copying run on a pool thread, so every message box
                            // and window action from here goes through the dispatcher.
                            Task.Run(() =>
                            {
                                try
                                {
                                    //解压路径及名称  
                                    string zipPath = savePath + update_pack;
                                    //要解压到路径  
                                    string outPath = savePath + sVersion + "\\";
                                    if (!Directory.Exists(outPath))
                                    {
                                        Directory.CreateDirectory(outPath);
                                    }
                                    // Entry names are decoded as GBK so that non-ASCII file names
                                    // in the archive come out right.
                                    using (ZipFile zip = new ZipFile(zipPath, System.Text.Encoding.GetEncoding("GBK")))
                                    {
                                        //已存在文件替换
                                        zip.ExtractAll(outPath, ExtractExistingFileAction.OverwriteSilently);
                                    }
                                    DirectoryInfo directoryInfo = new DirectoryInfo(appPath);
                                    List<FileInfo> allFileList = FindAllFiles(outPath); //调用函数，获取目标文件夹下面所有文件
                                    foreach (FileInfo file in allFileList)
                                    {
                                        string[] pathParts = file.FullName.Split(new string[] { sVersion }, 2, StringSplitOptions.None);
                                        if (!File.Exists(directoryInfo.FullName + pathParts[1]))
                                        {
                                            // Removing the file name from the target path leaves
                                            // its folder, which is created so File.Copy has a
                                            // destination directory.
                                            var targetDir = (directoryInfo.FullName + pathParts[1]).Replace(file.Name, "");
                                            if (!Directory.Exists(targetDir))
                                            {
                                                Directory.CreateDirectory(targetDir);
                                            }
                                        }
                                        // The overwrite flag replaces existing files in the app
                                        // folder with the packaged ones.
                                        File.Copy(file.FullName, directoryInfo.FullName + pathParts[1], true);
                                    }
                                }
                                catch (Exception)
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        HandyControl.Controls.MessageBox.Error("更新失败");
                                    });
                                }
                                finally
                                {
                                    // Runs whether or not the update succeeded. If the main
                                    // executable is present it is relaunched and the updater
                                    // closes; if it is missing, the window stays open with an
                                    // error.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        string exePath = appPath + "\\" + appName+".exe";
                                        FileInfo softwareEXE = new FileInfo(exePath);
                                        if (softwareEXE.Exists)
                                        {
                                            try
                                            {
                                                Process.Start(exePath);
                                            }
                                            catch (Exception)
                                            {
                                                HandyControl.Controls.MessageBox.Error("启动主程序失败，请尝试手动启动");
                                            }
                                            this.Close();
                                        }
                                        else
                                        {
                                            HandyControl.Controls.MessageBox.Error("找不到主程序:" + exePath);
                                        }
                                    });
                                }
                            });
                        }
                    });
                }
                else
                {
                    // No newer version was found, so it reports this and closes without
                    // downloading.
                    HandyControl.Controls.MessageBox.Success("已经是最新版啦");
                    this.Close();
                }
            }
            catch (Exception)
            {
                HandyControl.Controls.MessageBox.Error("更新失败");
            }
        }
    }
}
