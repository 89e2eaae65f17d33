/*
 * Login and registration window that opens the server connection and sends the account messages.
 * The constructor registers the window with the shared AppManager, creates a Client, connects to
 * the loopback or the remote address depending on _isTest, and only then calls AppManager.Init.
 * Login and register clicks check their fields, serialize a protobuf message and send it with an
 * MSGTYPE tag. A login disables the window until LoginResult is called: success swaps to
 * RecordMainWindow, failure enables the window again. The file also declares the global MSGTYPE
 * and RESULTTYPE enums.
 */
using System.Windows;
using System.Windows.Controls;
using Google.Protobuf;

namespace RecordScreen
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses which server the constructor connects to; true uses the local loopback address,
        /// false the fixed remote address. Set by the environment variable RECORDSCREEN_TEST=1.
        /// </summary>
        private readonly bool _isTest = System.Environment.GetEnvironmentVariable("RECORDSCREEN_TEST") == "1";
        public MainWindow()
        {
            InitializeComponent();

            // AppManager holds this window, and the client is stored there, before any connection
            // is made; Init runs last, after Connect.
            AppManager.Instance.M_mainWindow = this;
            AppManager.Instance.CurClient = new Client();
            if (_isTest)
            {
                AppManager.Instance.CurClient.Connect("127.0.0.1", 8888);
            }
            else
            {
                AppManager.Instance.CurClient.Connect("203.0.113.10", 8888);
            }
            AppManager.Instance.Init();
        }

        /// <summary>
        /// Only one of the two panels is visible at a time; the toggle button's text names the
        /// other mode, and any old status text is cleared.
        /// </summary>
        private void ToggleAuthMode_Click(object sender, RoutedEventArgs e)
        {
            // 切换登录/注册面板
            if (LoginPanel.Visibility == Visibility.Visible)
            {
                LoginPanel.Visibility = Visibility.Collapsed;
                RegisterPanel.Visibility = Visibility.Visible;
                ToggleAuthMode.Content = "切换到登录";
                StatusMessage.Text = "";
            }
            else
            {
                LoginPanel.Visibility = Visibility.Visible;
                RegisterPanel.Visibility = Visibility.Collapsed;
                ToggleAuthMode.Content = "切换到注册";
                StatusMessage.Text = "";
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string username = LoginUsername.Text;
            string password = LoginPassword.Password;

            // Only null or empty fields are rejected; a name made of spaces passes and is sent as
            // it is.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                StatusMessage.Text = "用户名和密码不能为空";
                return;
            }

            loginMsg loginMsg = new loginMsg()
            {
                Account = username,
                Password = password
            };

            // The message is serialized to protobuf bytes and sent with the Login tag (1).
            AppManager.Instance.CurClient.SendMsg(MSGTYPE.Login, loginMsg.ToByteArray());
            SetNotice("请求登录中...");

            // Disabling the whole window blocks a second login while the reply is pending; only
            // LoginResult enables it again.
            IsEnabled = false;
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string username = RegisterUsername.Text;
            string password = RegisterPassword.Password;
            string confirmPassword = RegisterConfirmPassword.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirmPassword))
            {
                StatusMessage.Text = "所有字段都必须填写";
                return;
            }

            // The two passwords must match exactly, case included.
            if (password != confirmPassword)
            {
                StatusMessage.Text = "两次输入的密码不一致";
                return;
            }

            // Registration also sends the MAC address from MacAddressHelper; unlike login, the
            // window stays enabled and no waiting notice is shown.
            RegistMsg registMsg = new RegistMsg()
            {
                Account = username,
                Password = password,
                MacAddress = MacAddressHelper.GetMacAddress(),
            };

            AppManager.Instance.CurClient.SendMsg(MSGTYPE.Regist, registMsg.ToByteArray());
        }

        /// <summary>
        /// 跳转录制界面
        /// </summary>
        private void GotoRecord()
        {
            var win = new RecordMainWindow();
            win.Show();
            // The recording window becomes the application's MainWindow before this window closes.
            Application.Current.MainWindow = win;
            this.Close();
        }

        public void SetNotice(string txtNotice)
        {
            StatusMessage.Text = txtNotice;
        }

        public void LoginResult(bool success)
        {
            // On success the window stays disabled while it is replaced; on failure it is enabled
            // so the user can try again.
            IsEnabled = !success;
            if(success)
                GotoRecord();
        }
    }
}

/// <summary>
/// Tags passed to SendMsg with each payload; the numbers 0–3 mark the message kind.
/// </summary>
public enum MSGTYPE
{
    Regist = 0,
    Login = 1,
    Heartbeat = 2,
    Activation = 3,
}

/// <summary>
/// Result codes: 0 for success, 1 for failure.
/// </summary>
public enum RESULTTYPE
{
    Success = 0,
    Failuer = 1,
}
