/*
 * Declares the Windows calls used to find the foreground window, read its title and owning process
 * id, and open a file or program through the shell.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Win32Api
/// </summary>
/// 
namespace PowerPredictLib
{
    public class WinApi
    {
        // 表示窗口应该正常显示，恢复到最近一次的尺寸和位置
        public const int SW_SHOWNORMAL = 1; // 显示窗口并激活

        // 隐藏窗口
        public const int SW_HIDE = 0;     // 隐藏窗口

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Copies at most nMaxCount characters, including the terminator, into the buffer and
        /// returns the length copied. It returns 0 when the title is empty or the call fails.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);
    }
}
