/*
 * Tests the update service and crash reporting against a local HttpListener started by MoMayChu.
 * That server answers each request path from a dictionary of bodies, returns 404 for unknown
 * paths, and records POST bodies. The first test walks an update: query the bulletin, reject a
 * package whose hash does not match, accept the matching one, then report the new version as the
 * one in use. The second checks that BoThayTep.Thay overwrites installed files while merging the
 * linetype file, so linetypes present only in the installed file survive. The third writes a crash
 * report for the next run, then sends only the exception type and deletes the pending file.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using GalbeLix.Core.CapNhat;

namespace GalbeLix.Tests.Script;

public class CapNhatTests
{
    /// <summary>Máy chủ bản tin trên 127.0.0.1: trả bản tin và gói theo đường dẫn, ghi lại thân các lệnh POST.</summary>
    private static (HttpListener, string) MoMayChu(Dictionary<string, byte[]> tep, List<string>? daNhan = null)
    {
        // This uses the same free-port probe as the MCP tests, so the HttpListener prefix can name
        // a concrete port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int cong = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var goc = $"http://127.0.0.1:{cong}/";
        var may = new HttpListener();
        may.Prefixes.Add(goc);
        may.Start();
        // The serve loop runs in the background with its task discarded. Once Stop is called,
        // GetContextAsync throws, the catch returns and the loop ends.
        _ = Task.Run(async () =>
        {
            while (may.IsListening)
            {
                HttpListenerContext c;
                try { c = await may.GetContextAsync(); } catch { return; }
                // Trim('/') turns a request such as /loi/3.6.10 into loi/3.6.10, the form used for
                // the dictionary keys.
                var ten = c.Request.Url!.AbsolutePath.Trim('/');
                if (c.Request.HttpMethod == "POST")
                    lock (tep) daNhan?.Add(ten + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                // Entries added to the dictionary after the server starts are still served,
                // because the loop reads the same dictionary instance.
                if (tep.TryGetValue(ten, out var b)) { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b); }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
        return (may, goc);
    }

    [Fact]
    public async Task Hoi_ban_tin_may_nay_co_ban_moi_va_tu_choi_goi_sai_ma_bam()
    {
        var thuMuc = Directory.CreateTempSubdirectory("capnhat").FullName;
        var goi = new MemoryStream();
        // leaveOpen is true, so disposing the archive writes its central directory while keeping
        // the MemoryStream readable for ToArray.
        using (var zip = new ZipArchive(goi, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("ZalleTia/ZalleTia.exe").Open())) w.Write("exe");
            using (var w = new StreamWriter(zip.CreateEntry("ZalleTia/VERSION.txt").Open())) w.Write("ZalleTia 99.1.0");
        }
        byte[] b = goi.ToArray();
        // Lowercase hex SHA-256 of exactly the bytes the server will send.
        string bam = Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
        var tep = new Dictionary<string, byte[]> { ["goi.zip"] = b };
        var (may, goc) = MoMayChu(tep);
        // Both bulletins share version, URL and byte count; only the sha256 field differs between
        // them.
        string BanTin(string sha) => $$"""{"phienBan":"99.1.0","diaChiTep":"{{goc}}goi.zip","sha256":"{{sha}}","coByte":{{b.Length}}}""";
        // This bulletin's digest is not the package's SHA-256, so preparation must fail the hash
        // check.
        tep["sai.json"] = System.Text.Encoding.UTF8.GetBytes(BanTin(new string('0', 64)));
        tep["dung.json"] = System.Text.Encoding.UTF8.GetBytes(BanTin(bam));
        try
        {
            // Environment variables are process-wide, so this is cleared in finally to keep it
            // from reaching other tests.
            Environment.SetEnvironmentVariable(DichVuCapNhat.BienDiaChiBanTin, goc + "sai.json");
            var dv = DichVuCapNhat.DungVoiMang(thuMuc);
            // Asking as 3.6.10 against a bulletin for 99.1.0 reports CoBanMoi, and the policy
            // treats that state as one that must be forced.
            Assert.True(await dv.Hoi("3.6.10", DichVuCapNhat.DiaChiHoi("3.6.10", "abc", false)));
            Assert.Equal(TrangThaiCapNhat.CoBanMoi, dv.TrangThai);
            Assert.True(ChinhSachCapNhat.PhaiEp(dv.TrangThai));
            Assert.False(await dv.TaiVaChuanBi());
            Assert.Equal(TrangThaiCapNhat.Loi, dv.TrangThai);
            Assert.Contains("Mã băm", dv.Loi);
            // A package rejected for its hash leaves nothing in the working folder.
            Assert.Empty(Directory.GetFiles(thuMuc));

            Environment.SetEnvironmentVariable(DichVuCapNhat.BienDiaChiBanTin, goc + "dung.json");
            Assert.True(await dv.Hoi("3.6.10", DichVuCapNhat.DiaChiHoi("3.6.10", "abc", false)));
            Assert.True(await dv.TaiVaChuanBi(), dv.Loi);
            Assert.Equal(TrangThaiCapNhat.SanSang, dv.TrangThai);
            // The zip entry sits under a top-level folder, yet the executable is expected directly
            // in ThuMucBanMoi.
            Assert.True(File.Exists(Path.Combine(dv.ThuMucBanMoi!, "ZalleTia.exe")));
            // Asking as 99.1.0 finds nothing newer and moves the state to DangDung.
            Assert.False(await dv.Hoi("99.1.0", goc + "dung.json"));
            Assert.Equal(TrangThaiCapNhat.DangDung, dv.TrangThai);
        }
        finally
        {
            Environment.SetEnvironmentVariable(DichVuCapNhat.BienDiaChiBanTin, null);
            may.Stop();
            Directory.Delete(thuMuc, true);
        }
    }

    [Fact]
    public void Hoan_tat_thay_tep_va_giu_kieu_net_khach_them()
    {
        var goc = Directory.CreateTempSubdirectory("hoantat").FullName;
        string moi = Path.Combine(goc, "moi"), cai = Path.Combine(goc, "cai");
        Directory.CreateDirectory(moi);
        Directory.CreateDirectory(cai);
        File.WriteAllText(Path.Combine(moi, "ZalleTia.exe"), "v2");
        // The new linetype file has DASHED and CENTER, and the installed one has DASHED and
        // TUONG_RAO. After Thay, CENTER comes from the new file, TUONG_RAO is kept, and GhiChu
        // mentions it.
        File.WriteAllText(Path.Combine(moi, "zalletia.lin"), "*DASHED,Dashed\nA,.5,-.25\n*CENTER,Center v2\nA,1.25,-.25,.25,-.25\n");
        File.WriteAllText(Path.Combine(cai, "ZalleTia.exe"), "v1");
        File.WriteAllText(Path.Combine(cai, "zalletia.lin"), "*DASHED,Dashed\nA,.5,-.25\n*TUONG_RAO,Tường rào\nA,2,-1\n");

        // Thay takes a per-file callback, ignored here. SoTepDaThay is 2: the executable plus the
        // linetype file.
        KetQuaThay kq = BoThayTep.Thay(moi, cai, _ => { });

        Assert.True(kq.ThanhCong, kq.Loi);
        Assert.Equal(2, kq.SoTepDaThay);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(cai, "ZalleTia.exe")));
        var lin = File.ReadAllText(Path.Combine(cai, "zalletia.lin"));
        Assert.Contains("*CENTER,Center v2", lin);
        Assert.Contains("*TUONG_RAO,Tường rào\nA,2,-1", lin);
        Assert.Contains("TUONG_RAO", kq.GhiChu);
        Directory.Delete(goc, true);
    }

    [Fact]
    public async Task Bao_loi_sap_chi_gui_kieu_loi_len_may_nay_roi_xoa_tep_cho()
    {
        var thuMuc = Directory.CreateTempSubdirectory("baoloi").FullName;
        var cu = BaoLoiSapApp.ThuMucGoc;
        var nhan = new List<string>();
        // An empty body on loi/3.6.10 lets the report POST succeed, and its body is captured in
        // nhan.
        var (may, goc) = MoMayChu(new Dictionary<string, byte[]> { ["loi/3.6.10"] = [] }, nhan);
        try
        {
            BaoLoiSapApp.ThuMucGoc = thuMuc;
            // The version 3.6.10+abc is expected to post to loi/3.6.10, without the part after
            // '+'. The private path in the message must not appear in the pending file.
            BaoLoiSapApp.GhiChoLanSau(new InvalidOperationException("đường dẫn riêng C:\\khach"), "3.6.10+abc");
            Assert.DoesNotContain("khach", File.ReadAllText(Path.Combine(thuMuc, BaoLoiSapApp.TenTepCho)));

            using var http = new HttpClient();
            Assert.True(await BaoLoiSapApp.GuiNeuCoAsync(http, goc.TrimEnd('/')));
            // The report body is only the exception's full type name.
            Assert.Equal(new[] { "loi/3.6.10 System.InvalidOperationException" }, nhan);
            Assert.False(File.Exists(Path.Combine(thuMuc, BaoLoiSapApp.TenTepCho)));
        }
        finally
        {
            // ThuMucGoc is static and shared by the process, so the previous value is put back.
            BaoLoiSapApp.ThuMucGoc = cu;
            may.Stop();
            Directory.Delete(thuMuc, true);
        }
    }
}
