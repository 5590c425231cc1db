/*
 * Application.Run shows UpdaterWindow with the arguments, and its return value becomes the process
 * exit code.
 */
using System;
using System.Windows;

namespace QuaroTec;

/// <summary>入口：没有 App.xaml，直接开更新窗口。</summary>
public static partial class Program
{
    [STAThread]
    public static int Main(string[] args) => new Application().Run(new UpdaterWindow(args));
}
