// 替身：Windows 的窗口查找与消息发送（本机没有 user32）。Install() 把 FindWindow、SendMessage 登记到 libwin32shim.so，
// 由本进程里打开的 WinForms 窗体应答，如同 Windows 在窗体之间传递消息。
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LCT.Service.MessageCommonXcenter;

namespace LCT.Stubs.Win32
{
    public static class Win32Host
    {
        private delegate IntPtr FindWindowProc(string className, string windowName);
        private delegate IntPtr SendMessageProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static readonly FindWindowProc _findWindow = FindWindow;
        private static readonly SendMessageProc _sendMessage = SendMessage;
        private static readonly MethodInfo _wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

        [DllImport("user32")]
        private static extern void Win32ShimRegister(FindWindowProc findWindow, SendMessageProc sendMessage);

        /// <summary>
        /// 登记本进程的 FindWindow 与 SendMessage
        /// </summary>
        public static void Install()
        {
            Win32ShimRegister(_findWindow, _sendMessage);
        }

        /// <summary>
        /// 本进程中标题为 windowName 的窗体句柄（隐藏的也算），没有则为 0
        /// </summary>
        private static IntPtr FindWindow(string className, string windowName)
        {
            // Only forms of this process are searched and className is ignored, unlike the Windows
            // FindWindow, which looks through top-level windows of every process and matches a
            // non-null class name.
            foreach (Form form in Application.OpenForms)
            {
                if (form.Text == windowName)
                    return form.Handle;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// 在窗体自己的线程上把消息交给它的 WndProc，返回 m.Result；WM_COPYDATA 先复制结构与数据
        /// </summary>
        private static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            // A handle belonging to another process gives 0 here, where Windows would deliver the
            // message.
            Control control = Control.FromHandle(hWnd);
            if (null == control)
                return IntPtr.Zero;
            IntPtr param = lParam;
            if (msg == XcenterMessageAPI.XCENTERID)
            {
                var cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                byte[] bytes = new byte[cds.cbData];
                Marshal.Copy(cds.lpData, bytes, 0, bytes.Length);
                int size = Marshal.SizeOf(typeof(COPYDATASTRUCT));
                param = Marshal.AllocHGlobal(size + bytes.Length);
                cds.lpData = param + size;
                Marshal.Copy(bytes, 0, cds.lpData, bytes.Length);
                Marshal.StructureToPtr(cds, param, false);
            }
            try
            {
                return (IntPtr)control.Invoke(new Func<IntPtr>(() =>
                {
                    object[] args = { Message.Create(hWnd, msg, wParam, param) };
                    _wndProc.Invoke(control, args);
                    return ((Message)args[0]).Result;
                }));
            }
            finally
            {
                if (param != lParam)
                    Marshal.FreeHGlobal(param);
            }
        }
    }
}
