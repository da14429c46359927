using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GalbeLix.App;

// Cầu nối nhập liệu dành riêng cho kiểm thử cần kéo/nhấp trong cửa sổ THẬT, phát sự kiện qua SendInput.
//
// CHỈ KÍCH HOẠT KHI có ZALLETIA_INPUT → không xuất hiện trong chạy thật bình thường.
// Tệp lệnh được đọc mỗi 200 ms: một dòng = một lệnh, vd:
//   drag 260 300 420 300   nhấn giữ nút trái, kéo qua 8 nấc rồi nhả
//   click 1203 553
//   rclick 500 400
//   wait 500
internal static class InputBridge
{
    // ---- Phát phím/chuột CUỐI MỨC ---------------------------------------------------
    #region SendInput

    const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_ABSOLUTE = 0x8000;
    const uint MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004;
    const uint MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010;
    const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
#pragma warning disable CS0649   // các trường này chỉ để khớp bố cục với Win32,
    private struct INPUT              // không phải trường nào cũng được gán.
    {
        public uint type;
        public INPUTUNION u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr extra;
    }
#pragma warning restore CS0649

    #endregion

    /// <summary>Gắn bộ đọc tệp lệnh nếu có biến môi trường ZALLETIA_INPUT.</summary>
    public static void HookIfRequested(Window window)
    {
        string? path = Environment.GetEnvironmentVariable("ZALLETIA_INPUT");
        if (string.IsNullOrWhiteSpace(path)) return;
        // Background priority lets queued UI work run before a tick, and each 200 ms tick handles
        // whatever command file exists at that moment.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            if (!File.Exists(path)) return;
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch { return; }
            // The file is deleted before running so the next tick cannot replay it; if the delete
            // fails, the same commands run again.
            try { File.Delete(path); }  // đọc xong là xoá để không chạy lại.
            catch { }
            var msg = new StringBuilder();
            foreach (var raw in lines)
            {
                // Each line is isolated, so a bad line (too few numbers, non-integer text) leaves
                // an error line in the report and the rest still run.
                try { msg.AppendLine(Exec(window, raw)); }
                catch (Exception ex) { msg.AppendLine($"LOI {raw}: {ex.Message}"); }
            }
            // The report is written only after every line has run, so a test that waits for
            // ".done" sees the whole batch finished.
            try { File.WriteAllText(path + ".done", msg.ToString()); }
            catch { }
        };
        timer.Start();
    }

    /// <summary>Thực hiện một dòng lệnh; trả về dòng kết quả ghi vào tệp .done.</summary>
    private static string Exec(Window window, string line)
    {
        string t = (line ?? "").Trim();
        // Blank lines and lines starting with "#" yield an empty report line, keeping report lines
        // aligned with input lines.
        if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) return "";
        string[] p = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (p[0].ToLowerInvariant())
        {
            case "move": Move(window, Num(p[1]), Num(p[2])); return $"move {p[1]},{p[2]}";
            case "click": Click(window, Num(p[1]), Num(p[2]), false); return $"click {p[1]},{p[2]}";
            case "rclick": Click(window, Num(p[1]), Num(p[2]), true); return $"rclick {p[1]},{p[2]}";
            case "dclick":
                Click(window, Num(p[1]), Num(p[2]), false);
                Sleep(60);
                Click(window, Num(p[1]), Num(p[2]), false);
                return $"dclick {p[1]},{p[2]}";
            case "drag": Drag(window, Num(p[1]), Num(p[2]), Num(p[3]), Num(p[4])); return $"drag {p[1]},{p[2]} -> {p[3]},{p[4]}";
            case "key": Key(Num(p[1])); return $"key {p[1]}";
            // Modifier is held down across the key press, e.g. "chord 17 65" presses 17, taps 65,
            // then releases 17.
            case "chord": Down(Num(p[1])); Key(Num(p[2])); Up(Num(p[1])); return $"chord {p[1]}+{p[2]}";
            case "wait": Pump(Num(p[1])); return $"wait {p[1]}";
            case "pos": // báo vị trí con trỏ, gốc cửa sổ trên màn hình và cửa sổ đang ở trước.
                bool ok = GetCursorPos(out POINT pt);
                Point r = window.PointToScreen(new Point(0, 0));
                return $"pos ok={ok} screen={pt.X},{pt.Y} window={r.X:0},{r.Y:0} " +
                       $"foreground={GetForegroundWindow()} me={new WindowInteropHelper(window).Handle}";
            default: return "KHONG HIEU: " + t;
        }
    }

    /// <summary>
    /// Invariant culture keeps parsing independent of the machine's locale; only whole numbers are
    /// accepted.
    /// </summary>
    static int Num(string s) => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    static void Sleep(int ms) => System.Threading.Thread.Sleep(ms);

    /// <summary>Chờ trong khi vẫn cho luồng giao diện xử lý công việc đang xếp hàng.</summary>
    private static void Pump(int ms)
    {
        var frame = new DispatcherFrame();
        var t = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); frame.Continue = false; };
        t.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>Đổi điểm trong cửa sổ ra tọa độ tuyệt đối 0..65535 cho SendInput.</summary>
    static (int, int) ToAbs(Window window, int x, int y)
    {
        Point sp = window.PointToScreen(new Point(x, y));
        // Absolute SendInput coordinates map 0..65535 across the primary screen, so the divisor is
        // width minus one; Max(...,1) avoids dividing by zero.
        int sw = Math.Max(GetSystemMetrics(0) - 1, 1), sh = Math.Max(GetSystemMetrics(1) - 1, 1);
        // Example: on a 1920-wide screen, x=959.5 gives 959.5*65535/1919 ≈ 32767, the horizontal
        // middle.
        return ((int)(sp.X * 65535.0 / sw), (int)(sp.Y * 65535.0 / sh));
    }

    static void Move(Window window, int x, int y)
    {
        var (ax, ay) = ToAbs(window, x, y);
        Send(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE, ax, ay);
        Sleep(40);
    }

    static void Click(Window window, int x, int y, bool right)
    {
        // The cursor is moved first and allowed to settle so the window sees hover before the
        // button goes down.
        Move(window, x, y);
        var (ax, ay) = ToAbs(window, x, y);
        // Down and up also carry the target position, so the press lands on the point even if the
        // cursor moved meanwhile.
        Send((right ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_LEFTDOWN) | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE, ax, ay);
        Sleep(40);
        Send((right ? MOUSEEVENTF_RIGHTUP : MOUSEEVENTF_LEFTUP) | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE, ax, ay);
        Sleep(60);
    }

    /// <summary>
    /// Kéo bằng nút trái: nhấn giữ, di chuyển dần qua 8 nấc (để WPF nhận các sự kiện MouseMove),
    /// rồi nhả.
    /// </summary>
    static void Drag(Window window, int x1, int y1, int x2, int y2)
    {
        Move(window, x1, y1);
        var (ax1, ay1) = ToAbs(window, x1, y1);
        Send(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE, ax1, ay1);
        Sleep(60);
        const int Step = 8;
        for (int i = 1; i <= Step; i++)
        {
            // Integer interpolation; step i=8 lands exactly on (x2,y2). Example: 260→420 in 8
            // steps moves 20 px per step.
            int x = x1 + (x2 - x1) * i / Step, y = y1 + (y2 - y1) * i / Step;
            var (ax, ay) = ToAbs(window, x, y);
            Send(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE, ax, ay);
            Sleep(30);
        }
        var (axT, ayT) = ToAbs(window, x2, y2);
        // Release is sent at the exact end point, independent of the last interpolated step.
        Send(MOUSEEVENTF_LEFTUP | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE, axT, ayT);
        Sleep(60);
    }

    static void Down(int vk) { KeyEx(vk, false); Sleep(30); } // nhấn/nhả phím
    static void Up(int vk) { KeyEx(vk, true); Sleep(30); }
    static void Key(int vk) { Down(vk); Up(vk); }

    static void Send(uint flags, int nx, int ny)
    {
        var input = new INPUT[1];
        input[0].type = INPUT_MOUSE;
        // Other fields stay zero: no mouse data, system timestamp, no extra info.
        input[0].u.mi = new MOUSEINPUT { dx = nx, dy = ny, dwFlags = flags };
        SendInput(1, input, Marshal.SizeOf<INPUT>());
    }

    static void KeyEx(int vk, bool up)
    {
        var input = new INPUT[1];
        input[0].type = INPUT_KEYBOARD;
        // Only the virtual-key code is sent; the scan code stays zero.
        input[0].u.ki = new KEYBDINPUT { wVk = (ushort)vk, dwFlags = up ? KEYEVENTF_KEYUP : 0 };
        SendInput(1, input, Marshal.SizeOf<INPUT>());
    }
}
