/*
 * Converts MText-style markup into runs of text with a style, and back again, and offers helpers
 * that read or rewrite such markup. ParseCore walks the markup once, keeping a stack of styles for
 * braces and flushing the pending text as a run whenever the style really changes. DocDoan reuses
 * that same walk to collect the \p paragraph codes for each paragraph index. Serialize turns runs
 * back into markup and, when given that paragraph list, writes each paragraph's code right after
 * its line break, so ApplyToRange and FromExchange can parse, alter and rewrite content without
 * losing indents. MapText, MapTextByFont and NormalizeLineBreaks instead scan the raw string and
 * copy codes through verbatim.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Globalization;
namespace GalbeLix.Core.Text{
public static class MTextFormat{
static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
/// <summary>
/// Codes in this set take an argument ended by ';'. 'p' is also accepted without one, and then acts
/// as a plain paragraph break.
/// </summary>
private static bool LaMaThamSo(char c)=>c is 'A' or 'C' or 'F' or 'H' or 'Q' or 'S' or 'T' or 'W' or 'c' or 'f' or 'p';
public static bool HasFormatting(string content){
// Without a backslash or brace no style code can be present, so the full parse is skipped.
if(string.IsNullOrEmpty(content)||content.IndexOfAny(new[]{'\\','{','}'})<0)return false;
foreach(var r in Parse(content,0))if(!r.Style.IsDefault)return true;
return CoThutLe(content);
}
public static List<MTextRun> Parse(string content, double baseHeightMm)=>ParseCore(content, baseHeightMm, null);

/// <summary>
/// When maDoan is given, it receives each \p...; code with the zero-based paragraph index where the
/// text at that point lands. Parse passes null, so those codes are dropped there.
/// </summary>
private static List<MTextRun> ParseCore(string? content, double baseHeightMm, Action<int,string>? maDoan){
var ra = new List<MTextRun>();
if(string.IsNullOrEmpty(content))return ra;
var sb=new StringBuilder();MTextRunStyle cur=MTextRunStyle.Default;
var ngan=new Stack<MTextRunStyle>();
// Counts newlines already flushed into runs. DoanHienTai adds the ones still pending in sb to get
// the current paragraph index.
int xuongDongDaDay=0;
int DoanHienTai(){int n=xuongDongDaDay;for(int i=0;i<sb.Length;i++)if(sb[i]=='\n')n++;return n;}
void Day(){
if(sb.Length==0)return;
// Newlines must be counted before sb is cleared, or paragraph indexes after this flush would fall
// behind.
for(int i=0;i<sb.Length;i++)if(sb[i]=='\n')xuongDongDaDay++;
// gộp với run cùng kiểu liền trước → runs sạch, diff & round-trip gọn
if(ra.Count>0 && ra[^1].Style==cur && cur.Stack==MTextStack.None){var a=ra[^1];ra[^1]=new MTextRun(a.Text+sb,cur);}
else ra.Add(new MTextRun(sb.ToString(),cur));
sb.Clear();
}
// chỉ ĐỔI mới tách run — ký tự thường không tách.
void Doi(MTextRunStyle moi){if(moi==cur)return;
Day();
cur=moi;
}
string c=content;
for(int i=0;i<c.Length;i++){
char ch=c[i];
// '{' saves the current style and the matching '}' restores it through Doi. A '}' with nothing
// saved stays as literal text. '|', a lone '\r' and a '\r\n' pair each become one '\n'.
if(ch=='{')ngan.Push(cur);
else if(ch=='}'){if(ngan.Count>0)Doi(ngan.Pop());else sb.Append('}');}
else if(ch=='|'){sb.Append('\n');}
else if(ch=='\r'){if(i+1<c.Length && c[i+1]=='\n')continue;sb.Append('\n');}
else if(ch=='\\' && i+1<c.Length){
char nx=c[i+1];
switch(nx){
case 'N':case 'P': sb.Append('\n');i++;continue;
case '~': sb.Append(' ');i++;continue;
case '\\':case '{':case '}': sb.Append(nx);i++;continue;
case 'L': Doi(cur with{Underline=true});i++;continue;
case 'l': Doi(cur with{Underline=false});i++;continue;
case 'O': Doi(cur with{Overline=true});i++;continue;
case 'o': Doi(cur with{Overline=false});i++;continue;
case 'K': Doi(cur with{Strike=true});i++;continue;
case 'k': Doi(cur with{Strike=false});i++;continue;
case 'M':case 'U':
// If ThuDoc rejects the \M or \U sequence, the switch exits. Neither letter takes an argument, so
// the backslash is kept as text and the letter is read as ordinary text on the next pass.
if(MaUnicodeChu.ThuDoc(c,i,out var utf,out int utfLen)){sb.Append(utf);i+= utfLen-1;continue;}
break;
}
// The argument runs to the next ';' anywhere later in the string. With no ';', the backslash is
// kept as text and the letter follows as ordinary text, except that a bare \p is a paragraph
// break.
int semi=LaMaThamSo(nx)?c.IndexOf(';',i+2):-1;
if(semi<0){
if(nx=='p'){sb.Append('\n');i++;} // \p không tham số = ngắt đoạn
else sb.Append('\\'); continue;
}
string arg=c.Substring(i+2,semi-i-2);
switch(nx){
case 'p':
// A \p code never changes style. Its full text, from the backslash to the ';', is handed on for
// DocDoan to turn into indents.
if(maDoan!=null)maDoan(DoanHienTai(),c.Substring(i,semi-i+1));
break;
case 'f': case 'F': Doi(DocPhong(arg,cur));break;
case 'H': Doi(DocCao(arg,cur,baseHeightMm));break;
// The angle is clamped to -85..85, so "\Q100;" gives 85. Unparsable or infinite values leave the
// style unchanged.
case 'Q': if(double.TryParse(arg.Trim(),NumberStyles.Float,Inv,out double q) && double.IsFinite(q))Doi(cur with{ObliqueDeg=Math.Clamp(q,-85,85)});break;
// Tracking here, and width below, accept only values above zero and are capped at 10. "\T0;" or
// "\W-1;" are ignored.
case 'T': if(double.TryParse(arg.Trim(),NumberStyles.Float,Inv,out double tr) && double.IsFinite(tr) && tr>0)Doi(cur with{Tracking=Math.Min(tr,10.0)});break;
case 'W': if(double.TryParse(arg.Trim(),NumberStyles.Float,Inv,out double wd) && double.IsFinite(wd) && wd>0)Doi(cur with{Width=Math.Min(wd,10.0)});break;
// An index outside 1..255, such as "\C0;" or "\C256;", sets Aci to null and also clears Rgb,
// leaving no colour on the run.
case 'C': if(int.TryParse(arg,NumberStyles.Integer,Inv,out int aci))Doi(cur with{Aci=(aci>0&&aci<256)?aci:null,Rgb=null});break;
// TuBgr swaps the low and high bytes, so "\c255;" gives Rgb 0xFF0000.
case 'c': if(int.TryParse(arg,NumberStyles.Integer,Inv,out int rgb))Doi(cur with{Aci=null,Rgb=TuBgr(rgb)});break; // \c BGR
case 'S':{
int hat=arg.IndexOf('^');
// dạng chỉ số: \S^xxx; = chỉ số dưới, \Sxxx^; = chỉ số trên
if(hat>=0 && arg.IndexOf('^',hat+1)<0 && arg.IndexOf('/')<0 && arg.IndexOf('#')<0
 && (hat==0 || hat==arg.Length-1)){
// "^2" gives a subscript "2" and "2^" a superscript. The text gets its own run, and the previous
// style is restored after it. An empty inner text such as "^" adds nothing.
string noi=hat==0 ? arg.Substring(1) : arg.Substring(0,hat);
if(noi.Length==0)break;
var scr=cur;
Doi(cur with{Baseline=hat==0?MTextBaseline.Sub:MTextBaseline.Super});
sb.Append(noi);
Doi(scr);
break;
}
// The first '/', '#' or '^' splits the stack, and a lone separator does not qualify. The stored
// text always uses '/', and the separator survives only in the Stack kind: "1#2" becomes a
// Diagonal run "1/2".
int cheo=arg.IndexOfAny(new[]{'/','#','^'});
if(cheo>=0 && (cheo>0 || cheo<arg.Length-1)){
var ten=arg[cheo] switch{'#'=>MTextStack.Diagonal,'^'=>MTextStack.Tolerance,_=>MTextStack.Fraction};
var scr=cur;
Doi(cur with{Stack=ten});
sb.Append(arg.Substring(0,cheo)).Append('/').Append(arg.Substring(cheo+1));
// đóng khối xếp chồng ngay để chữ đi sau không dính vào nó
Day();Doi(scr);
break;
}
// Arguments such as "abc" or a lone "/" end up here.
sb.Append(arg.Replace('^','/').Replace('#','/')); // không phải cú pháp xếp → phẳng
break;}
}
i=semi;
}else sb.Append(ch);
}
Day();return ra;}

/// <summary>
/// The argument is "name|b1|i0|...". Flags other than b and i are skipped, and a missing b or i
/// means false, not the previous value. "Arial|b1|c0" gives font Arial, bold, not italic. An empty
/// name sets Font to null.
/// </summary>
private static MTextRunStyle DocPhong(string thamSo,MTextRunStyle cur){
var phan=thamSo.Split('|');
string ten=phan[0].Trim();
bool? dam=null,nghieng=null;
foreach(var p in phan.Skip(1)){
if(p.Length<2)continue;
bool bat=p[1]=='1';
switch(char.ToLowerInvariant(p[0])){
case 'b': dam=bat;break;
case 'i': nghieng=bat;break;
}
}
return cur with{Font=ten.Length==0?null:ten,Bold=dam??false,Italic=nghieng??false};
}

/// <summary>
/// A plain number is an absolute height. A trailing 'x' scales the current height, or baseHeightMm
/// when none is set, so "2x" over a base of 3.5 gives 7. Non-positive, unparsable or infinite
/// values, or a scale with no positive base, leave the style as it was.
/// </summary>
private static MTextRunStyle DocCao(string thamSo,MTextRunStyle cur,double baseHeightMm){
string s=thamSo.Trim();
bool tiLe=s.EndsWith('x') || s.EndsWith('X');
if(tiLe)s=s.Substring(0,s.Length-1);
if(!double.TryParse(s,NumberStyles.Float,Inv,out double v) || !(v>0) || !double.IsFinite(v))return cur;
if(!tiLe)return cur with{HeightMm=v};
double goc=cur.HeightMm ?? baseHeightMm;
if(!(goc>0))return cur;
return cur with{HeightMm=goc*v};
}

/// <summary>
/// Swapping bytes 0 and 2 is its own inverse, which is why RaBgr can reuse TuBgr when writing.
/// </summary>
private static int TuBgr(int v)=>((v&0xFF)<<16) | (v&0xFF00) | ((v>>16)&0xFF);
private static int RaBgr(int rgb)=>TuBgr(rgb);

/// <summary>
/// A case-sensitive substring test, used to skip DocDoan when no \p appears.
/// </summary>
public static bool CoMaDoan(string? content)=>!string.IsNullOrEmpty(content) && content.Contains("\\p",StringComparison.Ordinal);

/// <summary>
/// Returns one entry per paragraph, counted as the parsed newlines plus one. Several \p codes in
/// one paragraph are concatenated and applied in order. The dau and trai values carry forward, so a
/// paragraph without a code inherits the previous values, but Ma is set only where a code appears.
/// An entry with both values zero and no code is MTextThutLe.Khong.
/// </summary>
public static List<MTextThutLe> DocDoan(string? content)
{
var bydong=new SortedDictionary<int,StringBuilder>();
var ra=ParseCore(content,0,(d,t)=>{
if(!bydong.TryGetValue(d,out var sb))bydong[d]=sb=new StringBuilder();
sb.Append(t);});
int soDong=1;
foreach(var r in ra)foreach(char ch in r.Text)if(ch=='\n')soDong++;
var ds=new List<MTextThutLe>(soDong);
double dau=0,trai=0;
for(int d=0;d<soDong;d++){
var ma=bydong.TryGetValue(d,out var sb)?sb.ToString():null;
if(ma!=null){
var moi=ApMaDoan(dau,trai,ma);
(dau,trai)=moi;
}
ds.Add(dau==0 && trai==0 && ma==null?MTextThutLe.Khong:new MTextThutLe(dau,trai,ma));
}
return ds;
}

/// <summary>
/// Feeds each parameter from ThamSoCacMa in order through ApThamSo, passing each result into the
/// next call.
/// </summary>
private static System.ValueTuple<double,double> ApMaDoan(double dau,double trai,string ma){
foreach(var t in MTextThutLe.ThamSoCacMa(ma)){var moi=MTextThutLe.ApThamSo(dau,trai,t);dau=moi.Item1;trai=moi.Item2;}
return (dau,trai);
}

public static bool CoThutLe(string? content){
if(!CoMaDoan(content))return false;
return DocDoan(content).Any(d=>d.CoThut);
}

/// <summary>
/// With no code characters, the text only needs '|' turned into '\n'. A '\r' forces the full parse,
/// so "\r\n" collapses to one break.
/// </summary>
public static string PlainText(string? content){
if(string.IsNullOrEmpty(content))return "";
if(content.IndexOfAny(new[]{'\\','{','}','\r'})<0)return content.Replace('|','\n');
return string.Concat(Parse(content,0).Select(r=>r.Text));
}

/// <summary>
/// These characters would end or corrupt a \f code when read back, so they may not appear in a
/// written font name.
/// </summary>
private static bool LaKyTuCamTrongTenPhong(char c)=>
c==';' || c=='\\' || c=='{' || c=='|' || c=='}' || char.IsControl(c);

public static bool TenPhongGhiDuoc(string? ten)=>
!string.IsNullOrWhiteSpace(ten) && !ten.Any(LaKyTuCamTrongTenPhong);

/// <summary>
/// Strips the forbidden characters and trims, so "A;rial" becomes "Arial". Null becomes "".
/// </summary>
private static string TenPhongSach(string? ten)=>
ten==null ? "" : TenPhongGhiDuoc(ten) ? ten
: new string(ten.Where(c=>!LaKyTuCamTrongTenPhong(c)).ToArray()).Trim();

/// <summary>Run list → MText code. Plain run renders as plain text (escaped); styled run gets codes in braces.</summary>
public static string Serialize(IEnumerable<MTextRun> runs,string? fontForFlags=null, IReadOnlyList<MTextThutLe>? doan=null){
var sb=new StringBuilder();
bool coDoan = doan!=null && doan.Any(d=>d.CoThut || d.Ma!=null);
int soDoan = 0;
double dauTruoc=0, traiTruoc=0;
// dauTruoc and traiTruoc hold the values last written, so a paragraph that matches them writes
// nothing. The stored Ma is reused verbatim when replaying it from the previous state yields the
// entry's values. Otherwise MaVoi builds a new code, unless the values match and CoMucKhac reports
// nothing else to keep.
void GhiMaDoan(){
if(!coDoan || soDoan >= doan!.Count)return;
var d=doan[soDoan];
if(d.Ma!=null){var moi=ApMaDoan(dauTruoc,traiTruoc,d.Ma);
if(d.CungThut(moi.Item1,moi.Item2)){sb.Append(d.Ma);
dauTruoc= d.Dau;
traiTruoc=d.Trai;return;}}
if(d.CungThut(dauTruoc,traiTruoc) && !MTextThutLe.CoMucKhac(d.Ma))return;
sb.Append(MTextThutLe.MaVoi(d.Ma,d.Dau,d.Trai));
traiTruoc=d.Trai;
dauTruoc= d.Dau;
}
GhiMaDoan(); // dòng 0 — mã \p đứng trước chữ

// With paragraph codes, styled runs are first split so every '\n' sits in a default run, the only
// place the loop counts paragraphs. Sub/superscript runs are always split at breaks, and GopDoan
// then merges neighbours of equal style.
foreach(var run in GopDoan(TachDongChiSo(coDoan ? TachXuongDong(runs) : runs))){
if(run.Text.Length==0)continue;
if(run.Style.IsDefault){
// Each break advances the paragraph counter and writes that paragraph's code directly after the
// '\n'.
if(!coDoan)ThoatKyTu(sb,run.Text);
else{var dong=run.Text.Split('\n');for(int di=0;di<dong.Length;di++){if(di>0){sb.Append('\n');soDoan++;GhiMaDoan();}
ThoatKyTu(sb,dong[di]);}}
continue;
}
var s=run.Style;
sb.Append('{');
// Bold and italic are always written as explicit flags, because DocPhong resets a missing flag to
// false. With no font name, fontForFlags fills the slot, so Bold with "Arial" gives
// "\fArial|b1|i0;".
if(s.Font!=null||s.Bold||s.Italic){
var f=TenPhongSach(s.Font);
sb.Append("\\f").Append(f.Length > 0 ? f : TenPhongSach(fontForFlags))
.Append("|b").Append(s.Bold?'1':'0')
.Append("|i").Append(s.Italic?'1':'0').Append(';');
}
// Numbers use invariant culture with at most four decimals, so 2.5 becomes "\H2.5;". Oblique,
// tracking and width are written only when they differ from 0, 1 and 1 by more than 1e-9.
if(s.HeightMm is double h)sb.Append("\\H").Append(h.ToString("0.####",Inv)).Append(';');
if(Math.Abs(s.ObliqueDeg)>1e-9)sb.Append("\\Q").Append(s.ObliqueDeg.ToString("0.####",Inv)).Append(';');
if(Math.Abs(s.Tracking-1)>1e-9)sb.Append("\\T").Append(s.Tracking.ToString("0.####",Inv)).Append(';');
if(Math.Abs(s.Width-1)>1e-9)sb.Append("\\W").Append(s.Width.ToString("0.####",Inv)).Append(';');
// When both are set, only the index is written, matching the parser, which clears one when setting
// the other.
if(s.Aci is int aci)
{
    sb.Append("\\C").Append(aci.ToString(Inv)).Append(';');
}
else if(s.Rgb is int rgb)
{
    sb.Append("\\c").Append(RaBgr(rgb).ToString(Inv)).Append(';');
}
// No off switches are needed, because the closing brace restores the outer style when parsed.
if(s.Underline)sb.Append(@"\L");
if(s.Overline)sb.Append(@"\O");
if(s.Strike)sb.Append(@"\K");
bool khungChong=false;
// A stack is written as \S with its original separator only when KhungXepChong can split the text.
// Otherwise the run falls through to the code below.
if(s.Stack!=MTextStack.None){
var daChon=KhungXepChong(run.Text);
if(daChon is ValueTuple<string,string> v){
char tach=s.Stack switch{MTextStack.Diagonal=>'#',MTextStack.Tolerance=>'^',_=>'/'};
sb.Append(@"\S").Append(v.Item1).Append(tach).Append(v.Item2).Append(';');
khungChong=true;}
}
// Uses the same "^text" or "text^" form the parser recognises, and only when the text holds no
// character that would change how that code is read. Otherwise the text is written escaped,
// without a baseline code.
if(!khungChong&&s.Baseline!=MTextBaseline.Normal&&!run.Text.Any(c=>c=='\n'||c=='/'||c=='#'||c==';'||c=='\\'||c=='^'||c=='{'||c=='}')){
sb.Append(@"\S");
if(s.Baseline==MTextBaseline.Sub)sb.Append('^');
sb.Append(run.Text);
if(s.Baseline==MTextBaseline.Super)sb.Append('^');
sb.Append(';');khungChong=true;}
if(!khungChong)
{
    ThoatKyTu(sb, run.Text);
}
sb.Append('}');
}
return sb.ToString();
}

/// <summary>
/// Splits at the first '/', so "1/2/3" gives ("1","2/3"). Returns null when there is no '/', when
/// both parts are empty, or when a character would end or alter the \S code.
/// </summary>
internal static System.ValueTuple<string,string>? KhungXepChong(string chu){
int k=chu.IndexOf('/');
if(k<0)return null;
string g=chu.Substring(0,k),p=chu.Substring(k+1);
if(g.Length==0 && p.Length==0)return null;
if(chu.Any(c=>c=='\n' || c==';' || c=='\\' || c=='{' || c=='}' || c=='#' || c=='^'))return null;
return (g,p);
}

/// <summary>Ký tự THƯỜNG → mã thoát: '\','{','}' cần thoát để khi đọc lại KHÔNG bị nuốt làm mã/ngoặc.</summary>
private static void ThoatKyTu(StringBuilder sb,string text){foreach(char ch in text){if(ch=='\\'||ch=='{'||ch=='}')sb.Append('\\');sb.Append(ch);}}

public static string Escape(string? plain){
if(string.IsNullOrEmpty(plain))return "";
var sb=new StringBuilder(plain.Length);
ThoatKyTu(sb,plain);
return sb.ToString();
}

private static IEnumerable<MTextRun> TachDongChiSo(IEnumerable<MTextRun> runs){
foreach(var r in runs){
if(r.Style.Baseline==MTextBaseline.Normal || !r.Text.Contains('\n')){yield return r;continue;}
var dong=r.Text.Split('\n');
for(int i=0;i<dong.Length;i++){
if(i>0)yield return new MTextRun("\n",MTextRunStyle.Default); // dòng MỚI mặc định — chỉ số KHÔNG lan/dính
if(dong[i].Length>0)yield return new MTextRun(dong[i],r.Style);
}
}}

/// <summary>
/// Serialize counts paragraphs only inside default runs, so without this split a break inside
/// styled text would get no paragraph code.
/// </summary>
private static IEnumerable<MTextRun> TachXuongDong(IEnumerable<MTextRun> runs){
foreach(var r in runs){
if(r.Style.IsDefault || !r.Text.Contains('\n')){yield return r;continue;}
var dong=r.Text.Split('\n');
for(int i=0;i<dong.Length;i++){
if(i>0)yield return new MTextRun("\n",MTextRunStyle.Default);
if(dong[i].Length>0)yield return new MTextRun(dong[i],r.Style);
}
}}

/// <summary>
/// Stacked runs are never joined, so each stack stays its own \S code. Empty runs are dropped.
/// </summary>
private static IEnumerable<MTextRun> GopDoan(IEnumerable<MTextRun> runs){
MTextRun? giu=null;
foreach(var r in runs){
if(string.IsNullOrEmpty(r.Text))continue;
if(giu is MTextRun cu && cu.Style==r.Style && r.Style.Stack==MTextStack.None)giu=new MTextRun(cu.Text+r.Text,cu.Style);
else{if(giu!=null)yield return giu.Value;giu=r;}
}
if(giu!=null)yield return giu.Value;
}

/// <summary>Định dạng phần [start,start+length) của văn bản thô.</summary>
public static string ApplyToRange(string content,int start,int length,Func<MTextRunStyle,MTextRunStyle> change,double baseHeightMm,string? fontForFlags=null){
var runs=Parse(content,baseHeightMm);
var doan=CoMaDoan(content)?DocDoan(content):null;
int tong=runs.Sum(r=>r.Text.Length);
start=Math.Clamp(start,0,tong);
int het=Math.Clamp(start+Math.Max(0,length),start,tong);
if(het==start)return Serialize(runs,fontForFlags,doan);
var ra=new List<MTextRun>();
int vt=0;
foreach(var r in runs){
int dau=vt,cuoi=vt+r.Text.Length;
vt=cuoi;
int tu=Math.Max(dau,start),den=Math.Min(cuoi,het);
if(tu>=den){ra.Add(r);continue;}
// A stacked run is never split. If the range touches any part of it, the whole run gets the new
// style.
if(r.Style.Stack!=MTextStack.None){ra.Add(r with{Style=change(r.Style)});continue;}
if(tu>dau)ra.Add(r with{Text=r.Text.Substring(0,tu-dau)});
ra.Add(new MTextRun(r.Text.Substring(tu-dau,den-tu),change(r.Style)));
if(den<cuoi)ra.Add(r with{Text=r.Text.Substring(den-dau)});
}
return Serialize(ra,fontForFlags,doan);
}

/// <summary>
/// Passes only literal text to map and copies codes, braces, escaped characters and \M or \U
/// sequences unchanged, so for "{\H2;ab}" map sees only "ab". A backslash before any other letter
/// stays with the text.
/// </summary>
public static string MapText(string? content,Func<string,string> map){
if(string.IsNullOrEmpty(content))return content??"";
if(content.IndexOfAny(new[]{'\\','{','}'})<0)return map(content);
var sb=new StringBuilder(content.Length);
var chu=new StringBuilder();
void Xa(){if(chu.Length==0)return;sb.Append(map(chu.ToString()));chu.Clear();}
for(int i=0;i<content.Length;i++){
char ch=content[i];
if(ch=='{'||ch=='}'){Xa();sb.Append(ch);continue;}
if(ch!='\\'||i+1>=content.Length){chu.Append(ch);continue;}
char nx=content[i+1];
if((nx=='M'||nx=='U') && MaUnicodeChu.ThuDoc(content,i,out _,out int utfLen)){Xa();sb.Append(content,i,utfLen);i+=utfLen-1;continue;}
int semi=LaMaThamSo(nx)?content.IndexOf(';',i+2):-1;
int het;
if(semi>=0)het=semi;
else if(nx is 'K' or 'L' or 'N' or 'O' or 'P' or '\\' or 'k' or 'l' or 'o' or 'p' or '{' or '}' or '~')het=i+1;
else{chu.Append(ch);continue;}
Xa();
sb.Append(content,i,het-i+1);
i=het;
}
Xa();
return sb.ToString();
}

/// <summary>
/// Like MapText, but map also gets the font name set by the latest \f or \F in scope, or null. '{'
/// saves it and '}' restores it, so "{\fArial;x}y" maps "x" with Arial and "y" with null.
/// </summary>
public static string MapTextByFont(string? content,Func<string,string?,string> map){
if(string.IsNullOrEmpty(content))return content??"";
if(content.IndexOfAny(new[]{'\\','{','}'})<0)return map(content,null);
var sb=new StringBuilder(content.Length);
var chu=new StringBuilder();
string? phong=null;
void Xa(){if(chu.Length==0)return;sb.Append(map(chu.ToString(),phong));chu.Clear();}
var ngan=new Stack<string?>();
for(int i=0;i<content.Length;i++){
char ch=content[i];
if(ch=='{'){Xa();ngan.Push(phong);sb.Append(ch);}
else if(ch=='}'){Xa();if(ngan.Count>0)phong=ngan.Pop();sb.Append(ch);}
else if(ch!='\\'||i+1>=content.Length)chu.Append(ch);
else{
char nx=content[i+1];
int semi=LaMaThamSo(nx)?content.IndexOf(';',i+2):-1;
int het;
if(semi>=0)het=semi;
else if(nx is 'K' or 'L' or 'N' or 'O' or 'P' or '\\' or 'k' or 'l' or 'o' or 'p' or '{' or '}' or '~')het=i+1;
else{chu.Append(ch);continue;}
Xa();
if(semi>=0 && (nx=='F'||nx=='f')){
string ten=content.Substring(i+2,semi-i-2).Split('|')[0].Trim();
phong=ten.Length==0?null:ten;
}
sb.Append(content,i,het-i+1);
i=het;
}
}
Xa();
return sb.ToString();
}

/// <summary>
/// Turns '|', \P and a bare \p into '\n', while copying other codes, escapes and \p...; paragraph
/// codes unchanged. \N is kept as written.
/// </summary>
public static string NormalizeLineBreaks(string? raw){
if(string.IsNullOrEmpty(raw))return "";
var sb=new StringBuilder(raw.Length);
for(int i=0;i<raw.Length;i++){
char ch=raw[i];
if(ch=='|')sb.Append('\n');
else if(ch!='\\'||i+1>=raw.Length)sb.Append(ch);
else{
char nx=raw[i+1];
if(nx=='P'){sb.Append('\n');i++;}
else if(nx=='\\'||nx=='{'||nx=='}'){sb.Append(ch).Append(nx);i++;}
else{
int semi=LaMaThamSo(nx)?raw.IndexOf(';',i+2):-1;
if(semi>=0){sb.Append(raw,i,semi-i+1);i=semi;}
else if(nx=='p'){sb.Append('\n');i++;}
else sb.Append(ch);
}
}
}
return sb.ToString();
}

/// <summary>
/// Both line-ending styles become '\n', then each '\n' becomes \P, so "a\r\nb" gives "a\Pb". No
/// other character is changed.
/// </summary>
public static string ToExchange(string? content)=>
string.IsNullOrEmpty(content)?"":content.Replace("\r\n","\n").Replace('\r','\n').Replace("\n","\\P");

/// <summary>
/// Returns null when the value carries no style and no paragraph with CoThut. Otherwise it returns
/// the markup in the form Serialize produces.
/// </summary>
public static string? FromExchange(string? value,double baseHeightMm){
if(string.IsNullOrEmpty(value))return null;
var runs=Parse(value,baseHeightMm);
var doan=CoMaDoan(value)?DocDoan(value):null;
if(runs.All(r=>r.Style.IsDefault) && (doan==null || !doan.Any(d=>d.CoThut)))return null;
return Serialize(runs,null,doan);
}

/// <summary>
/// Re-applies per-character styles to text that has been re-laid out with extra breaks. Cursor h
/// walks the joined original while the wrapped text is read. Matching characters copy the style and
/// run index of their source, and each '\n' closes a line. The result always holds at least one
/// line.
/// </summary>
public static List<List<MTextRun>> StyleWrappedLines(IReadOnlyList<MTextRun> runs,string? wrapped){
var goc=new StringBuilder();
var kieu=new List<MTextRunStyle>();
var soRun=new List<int>();
int so=0;
foreach(var r in runs){
goc.Append(r.Text);
for(int k=0;k<r.Text.Length;k++){kieu.Add(r.Style);soRun.Add(so);}
so++;
}
string f=goc.ToString();
int doanCuoi=-1;
var ra=new List<List<MTextRun>>();
var hienTai=new List<MTextRun>();
// Stacked characters join the previous run only when they come from the same source run, so
// neighbouring stacks of equal style stay apart.
void Them(char ch,MTextRunStyle st,int s){
if(hienTai.Count>0 && hienTai[^1].Style==st && (st.Stack==MTextStack.None || s==doanCuoi))
hienTai[^1]=new MTextRun(hienTai[^1].Text+ch,st);
else hienTai.Add(new MTextRun(ch.ToString(),st));
doanCuoi=s;
}
int h=0;
foreach(char n in wrapped??""){
// At a tab in the original, a non-breaking space takes the tab's style without moving h. Any other
// character first skips all the tabs.
if(h<f.Length && f[h]=='\t' && n!='\t'){
if(n=='\u00A0'){Them(n,kieu[h],soRun[h]);continue;}
while(h<f.Length && f[h]=='\t')h++;
}
if(h<f.Length && f[h]==n){
if(n=='\n'){ra.Add(hienTai);hienTai=new List<MTextRun>();}
else Them(n,kieu[h],soRun[h]);
h++;
}
else if(n=='\n'){
// A break absent from the original starts a new line and consumes one following space of the
// original, if there is one.
ra.Add(hienTai);hienTai=new List<MTextRun>();
if(h<f.Length && f[h]==' ')h++;
}
else{
while(h<f.Length && f[h]!=n)h++;
// Unmatched original characters are skipped up to the next equal one. If none is left, the
// character gets the default style and run index -1.
Them(n,h<f.Length?kieu[h]:MTextRunStyle.Default,h<f.Length?soRun[h]:-1);
if(h<f.Length)h++;
}
}
ra.Add(hienTai);
return ra;
}
}
}
