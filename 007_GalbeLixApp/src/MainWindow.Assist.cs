using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.App.TuDongHoa;
using GalbeLix.Core.Assist;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.TuDongHoa;
using GalbeLix.Core.Ui;
using GalbeLix.Ui.Wpf;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfCursors = System.Windows.Input.Cursors;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace GalbeLix.App;

public partial class MainWindow
{
    private AssistPipeline Assist => _assistPipeline ??= AssistPipeline.Default();

    /// <summary>
    /// Tier 2 (EmbedInterpreter) nạp lâu — chỉ nạp khi panel Assist được mở,
    /// trên luồng nền, rồi gắn vào pipeline qua Dispatcher.
    /// </summary>
    private void RequestEmbedTier()
    {
        if (_embedTierRequested) return;
        _embedTierRequested = true;
        // Read on the UI thread and captured, so the background task never touches the
        // _assistPipeline field.
        var pipeline = Assist;
        Task.Run(() =>
        {
            var tier = GalbeLix.Assist.Embed.EmbedInterpreter.TryCreate(null);
            // No tier means no note and no retry, because the request flag stays set.
            if (tier is null) return;
            tier.Warmup();  // làm nóng trên luồng nền
            // Invoke runs Append and the note on the UI thread, which owns the pipeline's UI and
            // the thread controls; the worker waits until it finishes.
            Dispatcher.Invoke(() =>
            {
                pipeline.Append(tier);
                AddAssistNote(ChuoiGiaoDien("Assist_DaBatDaNgonNgu"));
                AssistScroll?.ScrollToEnd();
            });
        });
    }

    private void ShowAssist_Click(object sender, RoutedEventArgs e)
    {
        ToggleAssistDock();
    }

    /// <summary>Bật/tắt panel Assist — dùng chung cho Ctrl+5/menu/FAB.</summary>
    private void ToggleAssistDock()
    {
        _assistDock.SetVisible(!_assistDock.IsVisible);
        // Apply before focusing: a collapsed input cannot take focus.
        ApplyAssistDock();
        if (_assistDock.IsVisible)
        {
            EnsureAssistGreeting();
            RequestEmbedTier();
            AssistInput?.Focus();
        }
        // Stored as 1 or 0; SyncAssistFromSettings treats only 1 as visible.
        Canvas.Settings.AssistPanelEnabled = _assistDock.IsVisible ? (byte)1 : (byte)0;
        WriteMsg(_assistDock.IsVisible ? "Trợ lý (Ctrl+5)" : "Đóng trợ lý");
    }

    /// <summary>
    /// Mở panel Assist khi có biến môi trường ZALLETIA_ASSIST. Giá trị khác "1"
    /// được gửi như một câu hỏi; với ZALLETIA_ASSIST_RUN=1 thì bấm luôn nút Chạy.
    /// </summary>
    private void OpenAssistIfRequested()
    {
        var cauHoi = Environment.GetEnvironmentVariable("ZALLETIA_ASSIST");
        if (string.IsNullOrWhiteSpace(cauHoi)) return;   // không có biến: đường đi thường, không đổi gì
        _assistDock.SetDockedWidth(360);
        _assistDock.SetVisible(true);
        ApplyAssistDock();
        EnsureAssistGreeting();
        RequestEmbedTier();   // biến này bắt buộc dùng trợ lý — tầng ngữ nghĩa cũng nên lên, trên luồng nền
        Canvas.Settings.AssistPanelEnabled = 1;
        // Each hook checks its own variable and queues its work at Background priority, so that
        // work runs after this method returns, after the question below has been submitted.
        ChayKeyTestNeuDuocYeuCau();
        ChayUiTestNeuDuocYeuCau();   // ZALLETIA_UITEST=1: gọi qua UI như bấm Enter/dán văn bản thật
        ChayUiTestB3B7NeuDuocYeuCau();  // ZALLETIA_UITEST=B3B7: toàn bộ dọc đường trợ lý, không dùng RunAssistScript
        DungCanhChup();
        AssistInput?.Focus();
        // Giá trị "1" chỉ mở panel; giá trị khác là câu hỏi gửi luôn.
        if (cauHoi.Trim() == "1") return;
        // The text is trimmed, so " 1 " also only opens the panel.
        AssistInput.Text = cauHoi.Trim();
        SubmitAssist();
        // Only the exact text "1" counts; "true" or " 1" does not. The click is queued at
        // Background priority so the new block exists before it is pressed.
        if (!string.Equals(Environment.GetEnvironmentVariable("ZALLETIA_ASSIST_RUN"), "1", StringComparison.Ordinal))
            return;
        // Bấm nút Chạy của khối vừa tạo, sau khi khối đã được dựng xong.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ClickLastRunButton));
    }

    /// <summary>
    /// Kiểm tra nhập phím vào ô trợ lý và vùng vẽ. Chỉ chạy khi ZALLETIA_KEYTEST=1;
    /// xong thì đóng ứng dụng.
    /// </summary>
    private void ChayKeyTestNeuDuocYeuCau()
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("ZALLETIA_KEYTEST"), "1", StringComparison.Ordinal))
            return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Three input states in turn: all text selected, caret at the end, empty box; then the
            // drawing area.
            AssistInput.Text = "cau dang go do";
            AssistInput.SelectAll();
            System.Windows.Input.Keyboard.Focus(AssistInput);
            InChanDoanPhimSoanThao("o chu, co boi den");
            AssistInput.Select(AssistInput.Text.Length, 0);
            InChanDoanPhimSoanThao("o chu, khong boi den");
            AssistInput.Text = "";
            System.Windows.Input.Keyboard.Focus(AssistInput);
            InChanDoanPhimSoanThao("o chu rong");
            // Focus() does nothing on an element that is not focusable, so this must come first.
            Canvas.Focusable = true;
            Canvas.Focus();
            System.Windows.Input.Keyboard.Focus(Canvas);
            InChanDoanPhimSoanThao("vung ve");
            // Current is null once the application is shutting down, hence the null check.
            System.Windows.Application.Current?.Shutdown();
        }));
    }

    /// <summary>
    /// Cảnh chụp UI cho báo cáo E: ZALLETIA_UISCENE=E1|E2|E3|E4|E5.
    /// </summary>
    private void DungCanhChup()
    {
        var canh = Environment.GetEnvironmentVariable("ZALLETIA_UISCENE");
        if (string.IsNullOrWhiteSpace(canh)) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Trimmed and upper-cased, so "e1" matches; an unknown value does nothing.
            switch (canh.Trim().ToUpperInvariant())
            {
                case "E1":
                    AssistInput.Text = "chèn cửa";
                    SubmitAssist();
                    AssistInput.Text = "vẽ chữ nhật 4x3";
                    SubmitAssist();
                    break;
                case "E2":
                    AssistInput.Text = "vẽ tường dài 5m";
                    SubmitAssist();
                    // Runs the script directly, without going through SubmitAssist.
                    RunAssistScript("WALL\n0,0\nLENH_KHONG_CO_THAT\n@5000<0");
                    break;
                case "E3":
                    // Twelve requests, 1 m to 12 m, one after another.
                    for (var i = 1; i <= 12; i++)
                    {
                        AssistInput.Text = $"vẽ tường dài {i}m";
                        SubmitAssist();
                    }
                    break;
                case "E4":
                    _assistDock.SetDockedWidth(0);
                    ApplyAssistDock();
                    AssistInput.Text = "vẽ phòng 4m x 3m";
                    SubmitAssist();
                    break;
                case "E5":
                    DungCanhTheNgoai();
                    break;
            }
        }));
    }

    /// <summary>
    /// Kịch bản kiểm thử UI, chạy khi ZALLETIA_UITEST=1: gửi câu qua ô trợ lý,
    /// in kết quả ra console rồi đóng ứng dụng.
    /// </summary>
    private void ChayUiTestNeuDuocYeuCau()
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("ZALLETIA_UITEST"), "1", StringComparison.Ordinal))
            return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // B2: câu nhiều dòng gửi đi phải thành bong bóng không còn ký tự xuống dòng.
            AssistInput.Text = "vẽ tường\r\n   dài 5m\n";
            SubmitAssist();
            var btCuoi = TimBongBongCuoiCuaNguoiDung();
            Console.WriteLine($"UITEST B2 bong bong = [{btCuoi}]");
            Console.WriteLine($"UITEST B2 con ky tu xuong dong = {btCuoi.Contains('\n') || btCuoi.Contains('\r')}");

            // B1: thêm khối mới phải giữ nút Chạy của khối trước.
            Console.WriteLine($"UITEST B1 truoc khi them khoi moi: nut Chay con bat = {DemNutChayConBat()}");
            AssistInput.Text = "vẽ phòng 4m x 3m";
            SubmitAssist();
            Console.WriteLine($"UITEST B1 sau khi them khoi moi:  so khoi script = {DemKhoiScript()}, nut Chay con bat = {DemNutChayConBat()}");

            System.Windows.Application.Current?.Shutdown();
        }));
    }

    /// <summary>B7: bấm Chạy/Bỏ của khối cuối theo bốn thứ tự.</summary>
    private void DoB7()
    {
        // Each scenario gets the Run and Discard buttons of the newest block and presses them in
        // the listed order.
        ThuKhoiTroLy("Bo roi Chay", new Action<Button, Button>[]
        {
            (_, bo) => BamNut(bo),
            (chay, _) => BamNut(chay),
        });
        ThuKhoiTroLy("Chay roi Bo", new Action<Button, Button>[]
        {
            (chay, _) => BamNut(chay),
            (_, bo) => BamNut(bo),
        });
        ThuKhoiTroLy("Chay hai lan", new Action<Button, Button>[]
        {
            (chay, _) => BamNut(chay),
            (chay, _) => BamNut(chay),
        });
        ThuKhoiTroLy("Bo hai lan", new Action<Button, Button>[]
        {
            (_, bo) => BamNut(bo),
            (_, bo) => BamNut(bo),
        });
    }

    /// <summary>Text các bong bóng người dùng (căn phải) trong thread UI.</summary>
    private List<string> DanhSachBongBongNguoiDung()
    {
        var dsL = new List<string>();
        if (AssistThread is null) return dsL;
        foreach (var c in AssistThread.Children)
        {
            // User bubbles are told apart by right alignment and a TextBlock child.
            if (c is Border viB && viB.HorizontalAlignment == System.Windows.HorizontalAlignment.Right
                && viB.Child is TextBlock viT) dsL.Add(viT.Text);
        }
        return dsL;
    }

    /// <summary>Lấy 2 nút Chạy/Bỏ của khối script CUỐI CÙNG (mới nhất).</summary>
    private (Button? chay, Button? bo) TimNutKhoiCuoi()
    {
        if (AssistThread is null) return (null, null);
        // Scanned from the end so the newest script block wins; the KhoiScript tag marks a script
        // block.
        for (var i = AssistThread.Children.Count - 1; i >= 0; i--)
        {
            if (AssistThread.Children[i] is Border viB
                && viB.Tag is KhoiScript khoi) return (khoi.Chay, khoi.Bo);
        }
        return (null, null);
    }

    /// <summary>Lấy TEXT bong bóng người dùng cuối cùng trong thread UI.</summary>
    private string TimBongBongCuoiCuaNguoiDung()
    {
        if (AssistThread is null) return "";
        for (var i = AssistThread.Children.Count - 1; i >= 0; i--)
        {
            // Alignment is not checked here, so the last Border with a TextBlock child matches,
            // whichever side it sits on.
            if (AssistThread.Children[i] is Border viB
                && viB.Child is TextBlock viTB) return viTB.Text;
        }
        return "";
    }

    /// <summary>Số khối script trong thread UI.</summary>
    private int DemKhoiScript()
    {
        var dem = 0;
        if (AssistThread is null) return dem;
        foreach (var child in AssistThread.Children)
        {
            // Here a block is any Border whose StackPanel holds a WrapPanel, not the KhoiScript
            // tag used by the other counters.
            if (child is Border vien && vien.Child is StackPanel stackPanel)
            {
                foreach (var item in stackPanel.Children)
                {
                    if (item is WrapPanel)
                    {
                        dem++;
                        // Stop at the first WrapPanel so a block with several counts once.
                        break;
                    }
                }
            }
        }
        return dem;
    }

    /// <summary>Số nút "Chạy" còn BẬT (IsEnabled=true) trong thread UI.</summary>
    private int DemNutChayConBat()
    {
        var dem = 0;
        if (AssistThread is null) return dem;
        foreach (var child in AssistThread.Children)
        {
            if (child is Border vien && vien.Tag is KhoiScript khoi && khoi.Chay is { IsEnabled: true })
                dem++;
        }
        return dem;
    }

    /// <summary>Bấm nút Chạy còn bật của khối mới nhất.</summary>
    private void ClickLastRunButton()
    {
        if (AssistThread is null) return;
        for (var i = AssistThread.Children.Count - 1; i >= 0; i--)
        {
            if (AssistThread.Children[i] is Border vien
                && vien.Tag is KhoiScript khoi
                && khoi.Chay is { IsEnabled: true } nutChay)
            {
                // Raising ClickEvent directly calls the Click handlers without going through
                // OnClick, so a bound Command does not run and IsEnabled is not checked; the
                // IsEnabled test above does that.
                nutChay.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // Only the newest enabled button is clicked, never more than one.
                break;
            }
        }
    }

    /// <summary>
    /// Đồng bộ panel Assist với Settings.AssistPanelEnabled.
    /// </summary>
    private void SyncAssistFromSettings()
    {
        var bat = Canvas.Settings.AssistPanelEnabled == 1;
        // Returning early when the panel already matches avoids a repeated greeting and a repeated
        // apply; any value other than 1 means hidden.
        if (bat == _assistDock.IsVisible) return;
        _assistDock.SetVisible(bat);
        ApplyAssistDock();
        if (bat)
        {
            EnsureAssistGreeting();
            RequestEmbedTier();
        }
    }
}
