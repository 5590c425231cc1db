/*
 * Starts a report or live session over the shared engine, but only after confirming that an open
 * tab has a loaded engine. Open text editing is ended and videos are paused first. Report mode
 * shows a modal window and then runs AfterTeachingSession; live mode hides this window and does
 * not run that cleanup here.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Elvavio.Engine;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfAnimation = System.Windows.Media.Animation;
using Elvavio.Player;
using Elvavio.TextEditor;
using System.Windows.Markup.Localizer;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using SKView = SkiaSharp.Views.Desktop;
using SkiaSharp.Views.Desktop;

namespace telveTia
{
    public partial class MainWindow
    {
        // ------ 可见性护栏：没加载 engine 就禁止显示 EditView/ 工具栏 ------
        private bool EnsureDocumentBeforeTeaching(string actionName)
        {
            // All three checks must pass: an active tab, at least one tab, and an engine stored
            // under the active tab's id. Otherwise a toast explains how to open a file, and the
            // caller aborts.
            if (_activeTab == null || _tabs.Count == 0 || !_tabEngines.ContainsKey(_activeTab.Id))
            {
                ShowToast("还没有打开文件，无法进入" + actionName,
                    "请先点左侧「新建文件」，或在下方「最近打开」列表里选择一个文件，然后再按快捷键（F5 汇报 / F7-F9 直播 / F11 全屏直播）。");
                return false;
            }
            // HomeView 仍可见但 engine 已就绪时，切到 EditView。
            if (HomeView.Visibility == Visibility.Visible) ShowEditView();
            return true;
        }

        // ---------------- 汇报 / 直播 ----------------
        private void StartTeaching(bool liveMode = false, double liveWidth = 720, bool liveFillScreen = false, bool liveFullscreen = false)
        {
            // Besides blocking, the guard may switch from HomeView to EditView before teaching
            // begins.
            if (!EnsureDocumentBeforeTeaching(liveMode ? "直播模式" : "汇报模式")) return;
            // 安全起见先结束任何进行中的文字编辑态，防止离开窗口后仍把键盘事件抢走
            try { if (_editSession != null) EndSelfDrawnTextEdit(true); } catch (Exception) { }
            // 汇报/直播：暂停所有视频播放（进入播放模式后用户手动点击播放）
            foreach (var vp in _videoPlayers.Values) {
                try { vp.Pause(); } catch { }
            }

            _engine.EnterTeachingMode(liveMode ? "直播模式" : "汇报模式");

            if (liveMode)
            {
                // 直播模式：隐藏主窗体，激活/复用 _liveWindow
                if (_liveWindow == null) _liveWindow = new TeachingWindow(_engine, isLiveMode: true, liveWidth: liveWidth);

                // Fullscreen takes precedence over fill-screen, which takes precedence over a
                // fixed width. A reused live window keeps its constructor width but still gets one
                // of these layout calls on every start.
                if (liveFullscreen)
                    _liveWindow.ApplyLiveFullscreen();   // F11：直接进入全屏直播
                else if (liveFillScreen)
                    _liveWindow.ApplyLiveFillScreen();   // F9：铺满当前屏幕
                else
                    _liveWindow.ApplyLiveWidth(liveWidth);  // F7/F8：按指定宽度直播

                _liveWindow.Owner = this;
                Hide();
                _liveWindow.Show();
                _liveWindow.Activate();
                // 注意：直播模式下主窗体被隐藏，这里不调用 AfterTeachingSession()。
            }
            else
            {
                new TeachingWindow(_engine, isLiveMode: false, liveWidth: 720)
                {
                    Owner = this
                }.ShowDialog();
                // ShowDialog blocks until the report window closes, so this refresh runs only
                // after the session ends.
                AfterTeachingSession();
            }
        }

        /// <summary>
        /// 供其他窗口（如 TeachingWindow）判断应用是否正在退出。
        /// </summary>
        internal bool IsClosingNow => _isClosing;

        /// <summary>
        /// Deselects and refreshes page selection, media controls, status and canvas, because the
        /// teaching window changed the engine directly.
        /// </summary>
        internal void AfterTeachingSession()
        {
            // 汇报/直播结束 → 取消所有选中元素形成的蓝框选
            _engine.Deselect();
            SyncPageSelection();
            RebuildMediaControls();
            UpdateStatus();
            // TeachingWindow 直接操作 _engine，重绘画布以显示最新内容
            InvalidateCanvas();
            CheckNetworkRecovery();
        }
    }
}
