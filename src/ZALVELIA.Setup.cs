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
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

internal sealed class ModFile {
    public string entry;
    public string destination;
    public string sha256;
    public long size;
}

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
    /// Falls back to the other language, then to fallback. With en empty and ru "Привет", For(true,
    /// "x") returns "Привет".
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
        string wg = vendor == 2 ? (locale == "en" ? "Mir Tankov · Lesta" : "Мир танков · Lesta") : "World of Tanks · Wargaming";
        return wg + " · " + version + " · " + path;
    }
    public override string ToString() { return Format(language); }
}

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
    private T Function<T>(string name) where T : class {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new IOException("В openwg.utils отсутствует " + name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }
    public OpenWG() {
        // A fresh GUID folder per instance keeps the CreateNew copy below from colliding with
        // another installer's copy.
        temporary = Path.Combine(Path.GetTempPath(), "ZALVELIA-native-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        string library = Path.Combine(temporary, "openwg.utils.dll");
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZALVELIA.Native"))
        using (FileStream target = new FileStream(library, FileMode.CreateNew)) source.CopyTo(target);
        // 0x100 and 0x800 are LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and LOAD_LIBRARY_SEARCH_SYSTEM32,
        // so the helper's dependencies resolve only from its own temporary folder and System32.
        module = LoadLibraryEx(library, IntPtr.Zero, 0x00000100 | 0x00000800);
        if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось загрузить openwg.utils.dll");
        Function<Two>("WOT_LauncherSetDefault")(3, 1);
    }
    /// <summary>
    /// The native call gets the buffer capacity, 32768 characters, as its limit.
    /// </summary>
    private string Read(string name, int index) { StringBuilder b=new StringBuilder(32768); Function<GetText>(name)(b,b.Capacity,index); return b.ToString(); }
    /// <summary>
    /// Path is made absolute and loses any trailing backslash, so "C:\Games\WoT\" and
    /// "C:\Games\WoT" compare equal.
    /// </summary>
    public Game Get(int i) { return new Game { index=i, vendor=Function<One>("WOT_GetClientVendor")(i), path=Path.GetFullPath(Read("WOT_GetClientPathW",i)).TrimEnd('\\'), version=Read("WOT_GetClientVersionW",i), mods=Read("WOT_GetClientPathModsW",i), resmods=Read("WOT_GetClientPathResmodsW",i), realm=Read("WOT_GetClientRealmW",i), launcher=Function<One>("WOT_GetClientLauncherFlavour")(i).ToString() }; }
    /// <summary>
    /// Rescan runs before the count is read. A negative count yields no clients, and only vendors 1
    /// and 2 are kept, each keeping its native index.
    /// </summary>
    public Game[] Scan() { Function<Zero>("WOT_LauncherRescan")(); return Enumerable.Range(0, Math.Max(0, Function<Zero>("WOT_GetClientsCount")())).Select(Get).Where(g=>g.vendor==1||g.vendor==2).ToArray(); }
    /// <summary>
    /// A negative index means no client was found in that folder.
    /// </summary>
    public Game Add(string path) { int i=Function<TextArg>("WOT_AddClientW")(path); if(i<0) throw new IOException("В выбранной папке openwg.utils не обнаружил клиент игры."); return Get(i); }
    /// <summary>
    /// Only an exact result of 1 counts as running.
    /// </summary>
    public bool Running(Game game) { return Function<One>("WOT_ClientIsStarted")(game.index)==1; }
    public bool Matches(Game game,string pattern) { return Function<Match>("WOT_ClientIsVersionMatch")(game.index,pattern)==1; }
    public void Dispose() {
        // The module is freed before its file is deleted because Windows will not delete a DLL
        // that is still loaded.
        if (module != IntPtr.Zero) { FreeLibrary(module); module=IntPtr.Zero; }
        // The delete is non-recursive and its failures are ignored, so a leftover temporary folder
        // never makes disposal throw.
        try { File.Delete(Path.Combine(temporary, "openwg.utils.dll")); Directory.Delete(temporary, false); } catch {}
    }
}
