/*
 * Keeps one shared object holding the windows, the server connection and the account state. Init
 * reads CurClient and M_mainWindow, so both must be set before it is called. Each received frame
 * is passed to the UI thread, parsed by message type, stored in Account and VipOverDate, and then
 * shown through window calls. A timer also sends an empty Heartbeat frame every five seconds.
 */
using System;
using System.Threading;
using System.Windows;

namespace RecordScreen
{
    /// <summary>
    /// Holds the windows, the client and the logged-in account, and turns the server's replies
    /// into window calls.
    /// </summary>
    public class AppManager
    {
        /// <summary>
        /// Created eagerly, so every caller reaches the same state through it.
        /// </summary>
        public static AppManager Instance { get; } = new AppManager();

        public MainWindow M_mainWindow;
        public RecordMainWindow M_RecordMainWindow;
        public Client CurClient;
        public string Account;
        public DateTime VipOverDate;
        public Rect RectArea;
        /// <summary>
        /// Held in a field so the timer stays referenced; an unreferenced System.Threading.Timer
        /// can be collected and stop firing.
        /// </summary>
        private Timer _heartbeat;

        public bool IsVip()
        {
            // Both sides are local time, matching ToDate; an expiry exactly equal to now already
            // counts as not VIP.
            return VipOverDate > DateTime.Now;
        }

        public void Init()
        {
            // Setup continues when unconnected; SendMsg then returns without sending, so the
            // heartbeat below does nothing.
            if (!CurClient.IsConnected)
            {
                M_mainWindow.SetNotice("无法连接服务器");
            }
            // Replies arrive on the client's thread; the windows are touched on the UI thread.
            CurClient.OnReceive = (type, body) => Application.Current.Dispatcher.BeginInvoke(() => OnReceive(type, body));
            // Due time 0 sends the first heartbeat at once, then every 5000 ms on a pool thread;
            // the client's send lock keeps these frames from mixing with UI sends.
            _heartbeat = new Timer(_ => CurClient.SendMsg(MSGTYPE.Heartbeat, Array.Empty<byte>()), null, 0, 5000);
        }

        private void OnReceive(MSGTYPE type, byte[] body)
        {
            switch (type)
            {
                case MSGTYPE.Login:
                    loginMsgS_C login = loginMsgS_C.Parser.ParseFrom(body);
                    if (login.Result == (int)RESULTTYPE.Success)
                    {
                        // RecordMainWindow's constructor reads IsVip(), so these come first.
                        Account = login.Account;
                        VipOverDate = ToDate(login.VipOverDate);
                        M_mainWindow.LoginResult(true);
                    }
                    else
                    {
                        M_mainWindow.SetNotice(login.Notice);
                        // On failure Account and VipOverDate keep their earlier values.
                        M_mainWindow.LoginResult(false);
                    }
                    break;
                case MSGTYPE.Regist:
                    // Only the notice is shown; the reply's Result is not read.
                    M_mainWindow.SetNotice(RegistMsgS_C.Parser.ParseFrom(body).Notice);
                    break;
                case MSGTYPE.Activation:
                    ActivationMsgS_C activation = ActivationMsgS_C.Parser.ParseFrom(body);
                    if (activation.Result == (int)RESULTTYPE.Success)
                    {
                        VipOverDate = ToDate(activation.VipOverDate);
                    }
                    // The notice and the VIP refresh happen on failure too; M_RecordMainWindow
                    // must exist by then.
                    System.Windows.MessageBox.Show(activation.Notice);
                    M_RecordMainWindow.SetVipStatus();
                    break;
            }
        }

        private static DateTime ToDate(long unixSeconds)
        {
            // A value one day before the current Unix time gives a local time 24 hours ago, so
            // IsVip() returns false.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
        }
    }
}
