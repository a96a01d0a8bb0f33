using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Media;

namespace GalleLia
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        private static bool worker { get; set; }
        private static bool workerstart { get; set; }
        // The bar loop never exits, so it is started on the first press only.
        private Thread barThread;
        /// <summary>
        /// SetACL.exe is written to this directory so that cmd can find it by the bare name SETACL
        /// through the default PATH.
        /// </summary>
        private static string filePath = @"c:\windows";

        public MainWindow()
        {
            InitializeComponent();
            StateText.Text = "";
            StateText.Text = string.Format("{0}\n복구버튼을 누르면 복구 후 재부팅됩니다.", StateText.Text);
            worker = false;
            workerstart = false;
            Application.Current.MainWindow = this;
            Btn.Click += Btn_Click;
        }


        /// <summary>
        /// Background loop for the colored bar. It never exits and relies on IsBackground so it
        /// does not keep the process alive. It repaints only while worker is true.
        /// </summary>
        private void workerThread()
        {
            while (true)
            {
                if (worker)
                {
                    // "ff" gives the two-digit hundredths of the current second, and Substring(1,
                    // 1) keeps the last digit. For example, 12:00:00.47 gives "47", then "7",
                    // which is odd, so the bar turns Salmon. The color is picked by whichever
                    // digit falls on each tick.
                    string lastDigit = DateTime.Now.ToString("ff").Substring(1, 1);
                    Console.WriteLine(lastDigit);
                    // Bar is a UI element, so it can only be changed on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            if (lastDigit == "0" || lastDigit == "2" || lastDigit == "4" || lastDigit == "6" || lastDigit == "8")
                            {
                                Bar.Background = Brushes.LightSteelBlue;
                            }
                            else
                            {
                                Bar.Background = Brushes.Salmon;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }));
                }
                // The bar is re-evaluated about every 300 ms.
                Thread.Sleep(300);
            }
        }
        private async void Btn_Click(object sender, RoutedEventArgs e)
        {
            // This guard blocks a second run while one is in progress. workerstart is reset only
            // on the failure path, so after a successful run the button does nothing until the
            // restart.
            if (!workerstart)
            {
                workerstart = true;
                if (barThread == null)
                {
                    barThread = new Thread(workerThread);
                    barThread.IsBackground = true;
                    barThread.Start();
                }
                StateText.Text = "";

                StateText.Text = string.Format("{0}\n복구를 위한 환경을 확인합니다.", StateText.Text);
                await Task.Delay(1000);

                Console.WriteLine("### ACL파일을 생성합니다 ###");
                FileInfo fileInfo = new FileInfo(String.Format(@"{0}\SetACL.exe", filePath));
                if (!fileInfo.Exists)
                {
                    File.WriteAllBytes(String.Format(@"{0}\SetACL.exe", filePath), Properties.Resources.SetACL);
                    StateText.Text = string.Format("{0}\n환경설정 파일을 복사하였습니다.", StateText.Text);
                    Console.WriteLine("### ACL파일을 생성했습니다. ###");
                }
                else
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(String.Format(@"{0}\SetACL.exe", filePath));
                    // Any existing copy whose version differs from the bundled one is replaced, so
                    // the command-line switches below match the tool that runs.
                    if (fileVersionInfo.FileVersion != "3.1.2.86")
                    {
                        try
                        {
                            fileInfo.Delete();
                            File.WriteAllBytes(String.Format(@"{0}\SetACL.exe", filePath), Properties.Resources.SetACL);
                            StateText.Text = string.Format("{0}\n환경설정 파일 버전을 최신화합니다.", StateText.Text);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("### ACL 버전이 틀려 다시 생성이 실패했습니다.{0} ###", ex.Message);
                            StateText.Text = string.Format("{0}\n환경설정 파일 버전을 최신화에 실패하였습니다.", StateText.Text);
                        }
                    }
                }

                // Stays false unless cmd ran every SETACL step and exited with 0.
                bool aclDone = false;
                try
                {
                    try
                    {
                        StateText.Text = string.Format("{0}\n환경설정1을 시작합니다.", StateText.Text);
                        worker = true;

                        Process proc = new Process();
                        // Verb "runas" only takes effect through the shell, so UseShellExecute
                        // must stay true for the elevation prompt to appear.
                        proc.StartInfo.UseShellExecute = true;
                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.FileName = "cmd";
                        // Ownership is taken before the ACE is added because the Administrators
                        // group may need to own the key before it can grant itself full control.
                        // The && chain stops at the first failing step.
                        proc.StartInfo.Arguments =
                                "/c SETACL -on \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Capture\" -ot reg -actn setowner -ownr \"n:Administrators\" -rec yes" +
                                " && SETACL -on \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Capture\" -ot reg -actn ace -ace \"n:Administrators;p:full\" -rec yes" +
                                " && SETACL -on \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Render\" -ot reg -actn setowner -ownr \"n:Administrators\" -rec yes" +
                                " && SETACL -on \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Render\" -ot reg -actn ace -ace \"n:Administrators;p:full\" -rec yes";
                        proc.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        proc.StartInfo.Verb = "runas";
                        proc.Start();
                        // The deletions below depend on these permission changes, so the handler
                        // waits for cmd to finish first, on a pool thread so that the window keeps
                        // repainting.
                        await Task.Run(() => proc.WaitForExit());
                        aclDone = proc.ExitCode == 0;
                        proc.Close();
                    }
                    catch
                    {

                    }
                }
                finally
                {
                    StateText.Text = string.Format("{0}\n환경설정1을 마쳤습니다.", StateText.Text);
                    worker = false;
                    await Task.Delay(1000);
                }
                // Without the permission changes the deletions cannot work, so the run stops here
                // and the button can be pressed again.
                if (!aclDone)
                {
                    StateText.Text = string.Format("{0}\n작업에 실패되었습니다. 다시 한번 시도해주십시오.", StateText.Text);
                    workerstart = false;
                    return;
                }
                
                


                try
                {
                    //capture
                    try
                    {
                        Console.WriteLine("### Capture 레지스트리 삭제 ###");
                        StateText.Text = string.Format("{0}\n환경설정2-1를 시작합니다.", StateText.Text);
                        worker = true;

                        // Passing false means a Capture key that is already missing does not
                        // throw. Access errors are reported and the run continues.
                        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Capture", false);
                    }
                    catch (Exception ex)
                    {
                        StateText.Text = string.Format("{0}\n환경설정2-1을 실패하습니다.", StateText.Text);
                        Console.WriteLine("### 레지스트리 삭제에러 {0} ###", ex.Message);
                        worker = false;
                    }
                }
                finally
                {
                    StateText.Text = string.Format("{0}\n환경설정2-1을 마쳤습니다.", StateText.Text);
                    worker = false;
                    await Task.Delay(1000);
                }



                try
                {
                    //Render
                    try
                    {
                        Console.WriteLine("### Render 레지스트리 삭제 ###");
                        StateText.Text = string.Format("{0}\n환경설정2-2를 시작합니다.", StateText.Text);
                        worker = true;
                        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Render", false);
                    }
                    catch (Exception ex)
                    {
                        StateText.Text = string.Format("{0}\n환경설정2-2을 실패하습니다.", StateText.Text);
                        Console.WriteLine("### 레지스트리 삭제에러 {0} ###", ex.Message);
                        worker = false;
                    }
                }
                finally
                {
                    StateText.Text = string.Format("{0}\n환경설정2-2를 마쳤습니다.", StateText.Text);
                    worker = false;
                    await Task.Delay(1000);
                }

                // resultCount is the number of the deleted keys (Capture, Render) still under Audio.
                // It stays 0 if the Audio key itself cannot be opened.
                int resultCount = 0;
                try
                {
                    StateText.Text = string.Format("{0}\n작업사항을 체크합니다.", StateText.Text);
                    worker = true;

                    RegistryKey audioKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio");

                    if (audioKey != null)
                    {
                        foreach (string subkey in audioKey.GetSubKeyNames())
                        {
                            Console.WriteLine(String.Format("### {0} ###", subkey));
                            StateText.Text = string.Format("{0}\n{1}을 확인 하였습니다.", StateText.Text, subkey);
                            if (subkey.Equals("Capture", StringComparison.OrdinalIgnoreCase) || subkey.Equals("Render", StringComparison.OrdinalIgnoreCase))
                            {
                                resultCount += 1;
                            }
                        }
                        audioKey.Close();
                    }
                    else
                    {
                        StateText.Text = string.Format("{0}\n작업사항 체크에 실패하였습니다.", StateText.Text);
                        Console.WriteLine("### Audio Not Find ###");
                    }
                }
                catch (Exception)
                {
                    worker = false;
                }
                finally
                {
                    worker = false;
                }

                // Capture or Render surviving the deletions is a failure. Clearing workerstart lets
                // the user press the button again.
                if (resultCount > 0)
                {
                    StateText.Text = string.Format("{0}\n작업에 실패되었습니다. 다시 한번 시도해주십시오.", StateText.Text);
                    workerstart = false;
                }
                else
                {
                    StateText.Text = string.Format("{0}\n작업이 정상적으로 완료되었습니다.\n시스템 안정을 위하여 재부팅합니다.", StateText.Text);
                    // "-r -t 3" restarts Windows after a 3-second delay so that Windows rebuilds
                    // the deleted audio device entries at boot.
                    System.Diagnostics.Process.Start("shutdown.exe", "-r -t 3");
                }
            }
        }
    }
}
