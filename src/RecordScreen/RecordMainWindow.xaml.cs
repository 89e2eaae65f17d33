/*
 * Records a chosen screen region to an MP4 on the desktop by running the bundled ffmpeg.exe with
 * gdigrab. The constructor registers the window with AppManager and sets frame rate and CRF from
 * the VIP status. ScreenSelection stores AppManager.RectArea and calls OnSelectAreaOver, which is
 * the only place that enables Start. Start checks that FFmpeg runs, builds the capture arguments
 * from RectArea and launches FFmpeg with stdin redirected. Stop, or closing the window, sends "q"
 * on stdin so FFmpeg finishes the file. The activation button sends the typed codes to the server
 * for the current account.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Google.Protobuf;


namespace RecordScreen
{
    /// <summary>
    /// RecordMainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RecordMainWindow : Window
    {
        /// <summary>
        /// 输出目录
        /// </summary>
        private string outputPath = "";
        /// <summary>
        /// 输出文件的路径
        /// </summary>
        private string outputFilePath = "";

        /// <summary>
        /// Non-VIP frame rate.
        /// </summary>
        private const int FRAMERATE_NORMAL = 24;
        /// <summary>
        /// 录屏质量参数（值越小画质越高，18 以下基本视觉无损）
        /// Non-VIP quality: on the x264 CRF scale, 40 is heavy compression.
        /// </summary>
        private int CRF_NORMAL = 40;

        /// <summary>
        /// VIP frame rate.
        /// </summary>
        private int FRAMERATE_VIP = 60;
        /// <summary>
        /// 录屏质量参数（值越小画质越高，18 以下基本视觉无损）
        /// VIP quality: CRF 18, used with 60 fps.
        /// </summary>
        private int CRF_VIP = 18;

        /// <summary>
        /// The recorder from the latest Start; it is kept after it exits and is only disposed when
        /// the next Start replaces it.
        /// </summary>
        private Process ffmpegProcess;
        /// <summary>
        /// True from a successful Start until Stop; the stop and close paths also check HasExited.
        /// </summary>
        private bool isRecording = false;
        /// <summary>
        /// _frameRate and _crf are filled by SetVipStatus and are the values BtnStart_Click passes
        /// to FFmpeg.
        /// </summary>
        private int _frameRate;
        private int _crf;

        public RecordMainWindow()
        {
            InitializeComponent();

            // Recordings are written to the current user's desktop, the same folder BtnOpen_Click
            // opens.
            outputPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            AppManager.Instance.M_RecordMainWindow = this;
            // Running this in the constructor means the frame rate and CRF are set before Start
            // can be clicked.
            SetVipStatus();
        }

        public void SetVipStatus()
        {
            // VIP users get 60 fps at CRF 18 and the activation area is hidden; others get 24 fps
            // at CRF 40 and the activation area is shown.
            if (AppManager.Instance.IsVip())
            {
                ActiveArea.Visibility = Visibility.Hidden;
                VipDate.Text = "VIP有效期至：" + AppManager.Instance.VipOverDate.ToString();
                _frameRate = FRAMERATE_VIP;
                _crf = CRF_VIP;
            }
            else
            {
                ActiveArea.Visibility = Visibility.Visible;
                txtVipInfo.Text = "";
                VipDate.Text = "右侧扫码购买激活码，激活成为VIP会员，将会享有不限时超高清录取的权利";
                _frameRate = FRAMERATE_NORMAL;
                _crf = CRF_NORMAL;
            }
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            ScreenSelection selectionWindow = new ScreenSelection();
            selectionWindow.ShowDialog();
        }

        /// <summary>
        /// The select button is disabled before the FFmpeg check and enabled again if the check or
        /// the start of FFmpeg fails.
        /// </summary>
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            btnSelect.IsEnabled = false;
            // 获取当前程序目录
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // 检查FFmpeg是否可用
            try
            {
                using Process ffmpegCheck = new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = currentDirectory + @"\libs\ffmpeg_2025_06_28\bin\ffmpeg.exe",
                        Arguments = "-version",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    }
                };
                // "-version" only proves the executable can be started; the exit code is not
                // checked, so only an exception from Start counts as failure. WaitForExit blocks
                // the UI thread until it returns.
                ffmpegCheck.Start();
                ffmpegCheck.WaitForExit();
            }
            catch
            {
                System.Windows.MessageBox.Show("未找到FFmpeg，请确保已安装并添加到系统PATH中");
                btnSelect.IsEnabled = true;
                return;
            }


            // The name holds the start time to the second, and "-y" overwrites, so two starts
            // within one second write the same file. The arguments capture the RectArea offsets
            // and size from the desktop at _frameRate and encode with libx264 at _crf using
            // yuv420p, which needs the even sizes ScreenSelection produces.
            outputFilePath = $"{outputPath}/record_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";

            // 构建FFmpeg命令参数
            string arguments = $"-f gdigrab -framerate {_frameRate} " +
                              $"-offset_x {AppManager.Instance.RectArea.X} -offset_y {AppManager.Instance.RectArea.Y} " +
                              $"-video_size {AppManager.Instance.RectArea.Width}x{AppManager.Instance.RectArea.Height} " +
                              "-i desktop " +

                             $"-c:v libx264 -crf {_crf} -preset veryfast -pix_fmt yuv420p " +
                              $"-y \"{outputFilePath}\"";

            // 配置进程启动信息
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = currentDirectory + @"\libs\ffmpeg_2025_06_28\bin\ffmpeg.exe",  // 使用FFmpeg
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true
            };
            // Stdin is redirected so "q" can be sent to stop. FFmpeg writes its log to stderr,
            // which is read asynchronously.
            try
            {
                StringBuilder errorLog = new StringBuilder();
                // Releases the process of an earlier recording before replacing it; on the first
                // start the field is null.
                ffmpegProcess?.Dispose();
                ffmpegProcess = new Process() { StartInfo = startInfo };
                ffmpegProcess.StartInfo.RedirectStandardError = true;
                // Each non-empty stderr line is appended, and the whole log is rewritten to
                // ffmpeg_log.txt in the working directory. The handler runs off the UI thread.
                ffmpegProcess.ErrorDataReceived += (s, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        errorLog.AppendLine(args.Data);
                        File.WriteAllText("ffmpeg_log.txt", errorLog.ToString());
                    }
                };
                ffmpegProcess.Start();
                ffmpegProcess.BeginErrorReadLine();
                // isRecording is set only after both Start and BeginErrorReadLine succeed, so the
                // stop paths never touch a process that failed to start.
                isRecording = true;

                btnStart.IsEnabled = false;
                btnStop.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Start and Stop keep their states; only Select is enabled again so the user can
                // retry.
                System.Windows.MessageBox.Show("启动录制失败: " + ex.Message);
                btnSelect.IsEnabled = true;
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Select is enabled again even when nothing is recording.
            btnSelect.IsEnabled = true;
            // Only a live recording is stopped; otherwise the buttons stay as they are.
            if (isRecording && ffmpegProcess != null && !ffmpegProcess.HasExited)
            {
                // 发送停止命令（FFmpeg使用标准输入或Ctrl+C）
                ffmpegProcess.StandardInput.WriteLine("q");

                // 等待进程退出
                ffmpegProcess.WaitForExit();

                // This runs after an unbounded WaitForExit, so the UI stays blocked until FFmpeg
                // has finished writing the MP4.
                isRecording = false;
                btnStart.IsEnabled = true;
                btnStop.IsEnabled = false;
                System.Windows.MessageBox.Show("录制完成，视频已保存到: " + outputFilePath);
            }
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            // Opens the output folder, not the recorded file.
            Process.Start("explorer.exe", outputPath);
        }

        private void BtnActivation_OnClick(object sender, RoutedEventArgs e)
        {
            // The account comes from AppManager and the codes are the raw text box content;
            // nothing checks for empty input.
            ActivationMsgC_S msg = new ActivationMsgC_S()
            {
                Account = AppManager.Instance.Account,
                Codes = TextBoxActivationCodes.Text,
            };

            AppManager.Instance.CurClient.SendMsg(MSGTYPE.Activation, msg.ToByteArray());
        }

        public void OnSelectAreaOver()
        {
            // NaN or a side of 20 or less, in the device pixels ScreenSelection stores, is
            // rejected and the buttons keep their states.
            if (double.IsNaN(AppManager.Instance.RectArea.Height) || double.IsNaN(AppManager.Instance.RectArea.Width)
                || AppManager.Instance.RectArea.Height <= 20 || AppManager.Instance.RectArea.Width <= 20)
            {
                System.Windows.MessageBox.Show("选择区域过小，请重新选择");
                return;
            }
            // Start is enabled only after a valid region has been stored.
            btnStart.IsEnabled = true;
            btnStop.IsEnabled = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (isRecording && ffmpegProcess != null && !ffmpegProcess.HasExited)
            {
                // "q" lets FFmpeg finish the MP4 as the stop button does; Kill, which would leave
                // the file unplayable, is only for an FFmpeg that does not exit.
                ffmpegProcess.StandardInput.WriteLine("q");
                // Waits up to 5000 ms for FFmpeg to close the file before killing it.
                if (!ffmpegProcess.WaitForExit(5000))
                {
                    ffmpegProcess.Kill();
                }
            }
            base.OnClosed(e);
        }
    }
}
