/*
 * Ends the whole process with exit code 0 right after the base exit handling runs, so no leftover
 * threads keep it alive.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CTest
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            // 清理资源
            base.OnExit(e);
            Environment.Exit(0);
        }
    }
}
