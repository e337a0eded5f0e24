/*
 * Installs a game mod from resources embedded in this executable. A native library extracted to a
 * temporary folder finds World of Tanks and Mir Tankov clients, and a JSON manifest lists the
 * payload files for each vendor and client version. Package checks the signing certificate and the
 * hash of every payload file. During install it picks the vendor entry, clears the listed paths
 * and writes the files. SetupWindow goes from a welcome screen to a client list, then runs the
 * install off the UI thread with progress shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// One payload file. entry is its name inside the zip, destination is a game-relative path that may
/// contain {mods} or {resmods}, and size and sha256 must match the unpacked bytes.
/// </summary>
internal sealed class ModFile {
    public string entry;
    public string destination;
    public string sha256;
    public long size;
}

/// <summary>
/// Install plan for one vendor. id is compared with Game.vendor as a string, and versionPattern is
/// handed to the native version-match call.
/// </summary>
internal sealed class Vendor {
    public string id;
    public string label;
    public string labelEn;
    public string versionPattern;
    public ModFile[] files;
    public string[] createDirectories;
    public string[] preserveExistingFiles;
}

internal sealed class LocalizedText {
    public string ru;
    public string en;
    /// <summary>
    /// Falls back to the other language before the given fallback. For example, with english true,
    /// en blank and ru set, the result is ru; if both are blank, it is fallback.
    /// </summary>
    public string For(bool english, string fallback) {
        string v = english ? en : ru;
        if (!String.IsNullOrWhiteSpace(v)) return v;
        return english
            ? (String.IsNullOrWhiteSpace(ru) ? fallback : ru)
            : (String.IsNullOrWhiteSpace(en) ? fallback : en);
    }
}
internal sealed class WelcomeConfig {
    public LocalizedText headline;
    public LocalizedText recommendation;
    public LocalizedText offerLead;
    public LocalizedText offerText;
    public LocalizedText continueText;
}

internal sealed class Manifest {
    public string name;
    public string version;
    public string website;
    public string language;
    public string certificateThumbprint;
    public string certificateSha256;
    public string[] removeBeforeInstall;
    public Vendor[] vendors;
    public WelcomeConfig welcome;
}

internal sealed class Game {
    public int index;
    public int vendor;
    public string path;
    public string version;
    public string mods;
    public string resmods;
    public string realm;
    public string launcher;
    public string language;
    public string Format(string locale) {
        // Vendor 2 gets the Lesta title, in Russian unless the locale is "en". Every other vendor
        // gets the Wargaming title.
        string title = vendor == 2 ? (locale == "en" ? "Mir Tankov · Lesta" : "Мир танков · Lesta") : "World of Tanks · Wargaming";
        return title + " · " + version + " · " + path;
    }
    public override string ToString() { return Format(language); }
}

/// <summary>
/// Wraps the native client-detection library. The constructor loads it from a private temporary
/// copy, and Dispose unloads it and deletes that copy.
/// </summary>
internal sealed class OpenWG : IDisposable {
    private readonly string temporary;
    private IntPtr module;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Zero();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int One(int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Two(int filter, int priority);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet=CharSet.Unicode)] private delegate int TextArg([MarshalAs(UnmanagedType.LPWStr)] string text);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet=CharSet.Unicode)] private delegate void GetText([Out] StringBuilder buffer, int size, int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet=CharSet.Unicode)] private delegate int Match(int index, [MarshalAs(UnmanagedType.LPWStr)] string pattern);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern IntPtr LoadLibraryEx(string file, IntPtr unused, uint flags);
    [DllImport("kernel32.dll", CharSet=CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
    /// <summary>
    /// Looks up the export on every call and does not cache it. A missing export turns into an
    /// IOException that names the function.
    /// </summary>
    private T Function<T>(string name) where T : class {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new IOException("В openwg.utils отсутствует " + name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }
    public OpenWG() {
        // A fresh GUID folder keeps concurrent runs from colliding. FileMode.CreateNew below fails
        // rather than overwrite an existing file.
        temporary = Path.Combine(Path.GetTempPath(), "ZALVELIA-native-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        string library = Path.Combine(temporary, "openwg.utils.dll");
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZALVELIA.Native"))
        using (FileStream target = new FileStream(library, FileMode.CreateNew)) source.CopyTo(target);
        module = LoadLibraryEx(library, IntPtr.Zero, 0x00000100 | 0x00000800);
        if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось загрузить openwg.utils.dll");
        // Runs once after loading, before any scan or lookup is made through this instance.
        Function<Two>("WOT_LauncherSetDefault")(3, 1);
    }
    /// <summary>
    /// The native function fills a buffer of 32768 characters for the client at index. The string
    /// ends at the first terminator.
    /// </summary>
    private string Read(string name, int index) { StringBuilder b=new StringBuilder(32768); Function<GetText>(name)(b,b.Capacity,index); return b.ToString(); }
    /// <summary>
    /// The path is made absolute and stripped of trailing backslashes, so Package.Target can
    /// combine relative paths onto it. The launcher flavour is kept as its number in text.
    /// </summary>
    public Game Get(int i) { return new Game { index=i, vendor=Function<One>("WOT_GetClientVendor")(i), path=Path.GetFullPath(Read("WOT_GetClientPathW",i)).TrimEnd('\\'), version=Read("WOT_GetClientVersionW",i), mods=Read("WOT_GetClientPathModsW",i), resmods=Read("WOT_GetClientPathResmodsW",i), realm=Read("WOT_GetClientRealmW",i), launcher=Function<One>("WOT_GetClientLauncherFlavour")(i).ToString() }; }
    /// <summary>
    /// Asks the library to rescan before counting, and clamps a negative count to zero. Only
    /// vendors 1 and 2 are kept.
    /// </summary>
    public Game[] Scan() { Function<Zero>("WOT_LauncherRescan")(); return Enumerable.Range(0, Math.Max(0, Function<Zero>("WOT_GetClientsCount")())).Select(Get).Where(g=>g.vendor==1||g.vendor==2).ToArray(); }
    /// <summary>
    /// A negative index from the native add call means no client was recognised in the folder.
    /// </summary>
    public Game Add(string path) { int i=Function<TextArg>("WOT_AddClientW")(path); if(i<0) throw new IOException("В выбранной папке openwg.utils не обнаружил клиент игры."); return Get(i); }
    public bool Running(Game game) { return Function<One>("WOT_ClientIsStarted")(game.index)==1; }
    public bool Matches(Game game,string pattern) { return Function<Match>("WOT_ClientIsVersionMatch")(game.index,pattern)==1; }
    public void Dispose() {
        if (module != IntPtr.Zero) { FreeLibrary(module); module=IntPtr.Zero; }
        // Unloads the library first, because a loaded DLL cannot be deleted. The directory delete
        // is not recursive, and any cleanup error is swallowed.
        try { File.Delete(Path.Combine(temporary, "openwg.utils.dll")); Directory.Delete(temporary, false); } catch {}
    }
}

internal static class Package {
    public const string AppName = "ZALVELIA";
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Parsed once, when Package is first used. Every later call shares this instance.
    /// </summary>
    public static readonly Manifest Manifest = Json.Deserialize<Manifest>(new StreamReader(Resource("ZALVELIA.Manifest")).ReadToEnd());
    private static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
    private static ZipArchive Payload() { return new ZipArchive(Resource("ZALVELIA.Payload")); }
    /// <summary>
    /// BitConverter gives uppercase hex pairs split by dashes. Removing the dashes and uppercasing
    /// the manifest value makes the compare case-insensitive.
    /// </summary>
    private static bool Same(byte[] hash, string hex) { return BitConverter.ToString(hash).Replace("-","")==hex.ToUpper(); }
    /// <summary>
    /// Placeholders are replaced before combining. If the result is rooted, Path.Combine returns it
    /// as is and ignores the game path.
    /// </summary>
    private static string Target(Game g, string path) { return Path.Combine(g.path, path.Replace("{mods}",g.mods).Replace("{resmods}",g.resmods)); }
    /// <summary>
    /// Unpacks one entry fully into memory, then rejects it if its length or its SHA-256 differs
    /// from the manifest.
    /// </summary>
    private static byte[] Read(ZipArchive zip, ModFile f) { var m=new MemoryStream(); using(var s=zip.GetEntry(f.entry).Open()) s.CopyTo(m); var b=m.ToArray(); if(b.Length!=f.size||!Same(SHA256.Create().ComputeHash(b),f.sha256)) throw new InvalidDataException("Файл пакета повреждён: "+f.entry); return b; }
    /// <summary>
    /// The signer certificate of the running executable must match both the thumbprint, which is a
    /// SHA-1 hash from GetCertHash, and the SHA-256 of the raw certificate. Then every file of
    /// every vendor is read, so a damaged payload is found before anything is installed.
    /// </summary>
    public static void Verify() { var c=X509Certificate.CreateFromSignedFile(Assembly.GetExecutingAssembly().Location); if(!Same(c.GetCertHash(),Manifest.certificateThumbprint)||!Same(SHA256.Create().ComputeHash(c.GetRawCertData()),Manifest.certificateSha256)) throw new CryptographicException("Установщик подписан чужим сертификатом."); using(var z=Payload()) foreach(var f in Manifest.vendors.SelectMany(v=>v.files)) Read(z,f); }
    public static void Install(OpenWG ow, Game game, Action<int,string> state) {
        if (ow.Running(game)) throw new InvalidOperationException("Закройте игру перед установкой.");
        // The first vendor entry whose id and version pattern both match wins, so the order of
        // entries in the manifest matters.
        var v=Manifest.vendors.FirstOrDefault(x=>x.id==game.vendor.ToString()&&ow.Matches(game,x.versionPattern)); if(v==null) throw new InvalidOperationException("Эта версия клиента не поддерживается.");
        // Each path is deleted as a folder with its contents if it is a folder, otherwise as a
        // file. Missing paths are skipped.
        foreach(var p in Manifest.removeBeforeInstall.Select(x=>Target(game,x))) if(Directory.Exists(p)) Directory.Delete(p,true); else if(File.Exists(p)) File.Delete(p);
        foreach(var p in v.createDirectories) Directory.CreateDirectory(Target(game,p));
        // Each file is checked just before it is written. preserveExistingFiles is compared with
        // the raw destination string, before placeholder substitution. Progress is the share done
        // before the current file: with 3 files it reports 0, 33 and 66, and never 100.
        using(var z=Payload()) for(int i=0;i<v.files.Length;i++) { var f=v.files[i]; var t=Target(game,f.destination); state(i*100/v.files.Length,"Проверка · "+Path.GetFileName(t)); var b=Read(z,f); if(!(v.preserveExistingFiles.Contains(f.destination)&&File.Exists(t))) File.WriteAllBytes(t,b); }
    }
}

internal sealed class SetupWindow : Window {
    /// <summary>
    /// en comes from the manifest language, not from the system culture. list is rebuilt each time
    /// the game screen is shown.
    /// </summary>
    private readonly OpenWG ow; private readonly bool render, en=Package.Manifest.language=="en"; private ListBox list;
    public SetupWindow(OpenWG ow, bool render) {
        this.ow=ow; this.render=render; Title=Package.AppName; Width=640; Height=420; var w=Package.Manifest.welcome;
        // The link text falls back to the website address itself.
        var link=new Hyperlink(new Run(w.offerText.For(en,Package.Manifest.website))); link.Click+=(s,e)=>System.Diagnostics.Process.Start(Package.Manifest.website);
        var offer=Label(w.offerLead.For(en,"")+" ",14); offer.Inlines.Add(link);
        Screen(Label(w.headline.For(en,Package.Manifest.name),24), Label(w.recommendation.For(en,""),14), offer, Command(w.continueText.For(en,Say("Далее","Next")),ShowGameScreen));
    }
    private string Say(string russian, string english) { return en?english:russian; }
    private static TextBlock Label(string text, double size) { return new TextBlock { Text=text, FontSize=size, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,14) }; }
    private static Button Command(string text, Action click) { var b=new Button { Content=text, Padding=new Thickness(16,4,16,4), Margin=new Thickness(0,8,0,0) }; b.Click+=(s,e)=>click(); return b; }
    /// <summary>
    /// Replaces the whole window content with a new panel, so each call switches screens.
    /// </summary>
    private void Screen(params UIElement[] items) { var p=new StackPanel(); foreach(var i in items) p.Children.Add(i); Content=new Border { Background=Brushes.White, Padding=new Thickness(24), Child=p }; }
    /// <summary>
    /// Sets the language so that ToString, which the ListBox uses for display, formats the entry in
    /// the manifest locale.
    /// </summary>
    private void Show(Game g) { g.language=Package.Manifest.language; list.Items.Add(g); list.SelectedItem=g; }
    /// <summary>
    /// In render mode no scan is made, so the list stays empty. Otherwise every call rescans
    /// clients.
    /// </summary>
    public void ShowGameScreen() { list=new ListBox { Height=160 }; if(!render) foreach(var g in ow.Scan()) Show(g); Screen(Label(Say("Клиент игры","Game client"),20), list, Command(Say("Добавить из папки…","Add from folder…"),AddFromFolder), Command(Say("Установить","Install"),Install)); }
    private void AddFromFolder() { using(var d=new System.Windows.Forms.FolderBrowserDialog()) if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK) try { Show(ow.Add(d.SelectedPath)); } catch(IOException e) { MessageBox.Show(e.Message,Package.AppName); } }
    /// <summary>
    /// The install runs on the thread pool. Dispatcher.Invoke sends each progress update to the UI
    /// thread and waits for it. The continuation runs on the UI context. On failure it shows the
    /// first inner exception and rebuilds the game screen.
    /// </summary>
    private void Install() { var g=list.SelectedItem as Game; if(g==null) return; State(0,""); Task.Run(()=>Package.Install(ow,g,(p,t)=>Dispatcher.Invoke(()=>State(p,t)))).ContinueWith(t=>{ if(t.Exception==null) Finish(); else { MessageBox.Show(t.Exception.InnerException.Message,Package.AppName); ShowGameScreen(); } },TaskScheduler.FromCurrentSynchronizationContext()); }
    public void State(int percent, string text) { Screen(new ProgressBar { Value=percent, Height=20, Margin=new Thickness(0,0,0,14) }, Label(text,14)); }
    public void Finish() { Screen(Label(Say("Мод установлен.","The mod is installed."),20), Command(Say("Закрыть","Close"),Close)); }
    /// <summary>
    /// Lays out the content at the window size without showing it, then renders it at the given
    /// DPI. For example, 640 by 420 at 192 DPI gives a 1280 by 840 PNG.
    /// </summary>
    public void Render(string path, int dpi) { var c=(FrameworkElement)Content; var size=new Size(Width,Height); c.Measure(size); c.Arrange(new Rect(size)); var b=new RenderTargetBitmap((int)(Width*dpi/96),(int)(Height*dpi/96),dpi,dpi,PixelFormats.Pbgra32); b.Render(c); var png=new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(b)); using(var f=File.Create(path)) png.Save(f); }
}
