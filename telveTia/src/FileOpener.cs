/*
 * Opens a file with its associated program and then tries to bring that program's window to the
 * foreground. OpenAndBringToFront starts the file through the shell. When a process object comes
 * back, it starts BringToFrontAsync without awaiting it, so the caller gets its answer at once
 * while the window is polled in the background.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace telveTia
{
    /// <summary>
    /// 用默认程序打开文件，并在窗口已存在时把它置顶。
    ///
    /// 为何要这个：作业成绩文件(docx/xlsx)和导出的图片(png)都是【分批】保存的，同一路径会反复写。
    /// 用户还开着上一份时，`Process.Start(文件)` 会走 ShellExecute——而 ShellExecute 对"同一文档已开着"
    /// 的处理是【激活既有窗口、忽略新文件】，所以列表上的文件"点了没任何反应"。
    /// 下面这个包装在 ShellExecute 之后再探一次子进程的主窗口并抢到前台。
    /// </summary>
    public static class FileOpener
    {
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>用默认程序打开 <paramref name="path"/>；文件新开/已开都尽量置顶。true=已派发打开。</summary>
        public static bool OpenAndBringToFront(string path)
        {
            // An empty or missing path returns false without calling the shell.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
            try
            {
                var proc = Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                // Process.Start returns null when the shell hands the file to an already running
                // process; then no window is polled. The polling task is not awaited and catches
                // its own exceptions.
                if (proc != null) BringToFrontAsync(proc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 探目标子进程的主窗口并抢到前台。主窗口未必立即出现，
        /// 所以轮询一段时间、每次刷新进程再拿句柄。
        /// 最多 ~8 秒；进程退出或超时直接放弃。
        /// </summary>
        private static async Task BringToFrontAsync(Process proc)
        {
            try
            {
                for (int i = 0; i < 80; i++)                   // 80 × 100ms ≈ 8s 上限
                {
                    await Task.Delay(100);
                    // Refresh discards cached process data so MainWindowHandle is read fresh on
                    // each pass; if Refresh throws, polling stops.
                    try { proc.Refresh(); } catch { return; }
                    if (proc.HasExited) return;
                    var hwnd = proc.MainWindowHandle;
                    if (hwnd != IntPtr.Zero) { BringWindowToFront(hwnd); return; }
                }
            }
            catch { }
        }

        private static void BringWindowToFront(IntPtr hwnd)
        {
            // The bool returned by SetForegroundWindow is ignored, and Windows may decline the
            // request.
            try { SetForegroundWindow(hwnd); } catch { }
        }
    }
}
