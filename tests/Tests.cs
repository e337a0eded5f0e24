/*
 * xUnit tests for manifest verification, client discovery, payload installation, the embedded
 * license and localized-text fallback. Each test builds fake client folders under the temp
 * directory and lists them, colon-separated, in OPENWG_CLIENTS before creating an OpenWG. The
 * tests share process-wide state, namely that variable and the mutable Package.Manifest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class Tests {
    /// <summary>
    /// Creates a unique temp folder holding a version.xml with the version and realm, so its parent
    /// folder is left without one.
    /// </summary>
    static string Client(string name, string version, string realm) { var d=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Path.GetRandomFileName(),name)).FullName; File.WriteAllText(d+"/version.xml","<version> v."+version+" #1</version><realm>"+realm+"</realm>"); return d; }

    [Fact] public void VerifyPassesSignedBuildAndRefusesFileOfOtherSizeOrHash() {
        Package.Verify();
        var f=Package.Manifest.vendors[1].files[0]; var sha=f.sha256;
        // The finally block restores the original hash so later Verify calls see the unchanged
        // manifest. Size is restored inline before the hash is altered.
        try { f.size++; Assert.Throws<InvalidDataException>(Package.Verify); f.size--; f.sha256=sha.Replace('4','5'); Assert.Throws<InvalidDataException>(Package.Verify); } finally { f.sha256=sha; }
    }

    [Fact] public void ScanFindsClientsAndAddRefusesFolderWithoutOne() {
        string ru=Client("клиент","1.26.0.1","RU"), eu=Client("eu","1.27.0.0","EU"), none=Path.GetDirectoryName(eu);
        Environment.SetEnvironmentVariable("OPENWG_CLIENTS",ru+":"+none+":"+eu);
        using (var ow=new OpenWG()) {
            // The parent folder yields no entry, and each mods path is the client folder plus mods
            // and the version.
            Assert.Equal(new[] { "2 1.26.0.1 RU "+ru+"/mods/1.26.0.1", "1 1.27.0.0 EU "+eu+"/mods/1.27.0.0" }, ow.Scan().Select(g => g.vendor+" "+g.version+" "+g.realm+" "+g.mods));
            Assert.Throws<IOException>(() => ow.Add(none));
        }
    }

    [Fact] public void InstallWritesPayloadKeepsConfigAndRefusesOtherVersionOrRunningClient() {
        string ru=Client("ru","1.26.0.1","RU"), mods=ru+"/mods/1.26.0.1/", config=mods+"configs/wfx/marks_on_gun.json", old=ru+"/res_mods/1.26.0.1/wfx_marks_on_gun";
        // Seeds an old res_mods folder and a user config to show Install deletes the former and
        // keeps the latter.
        Directory.CreateDirectory(old); Directory.CreateDirectory(mods+"configs/wfx"); File.WriteAllText(config,"mine");
        Environment.SetEnvironmentVariable("OPENWG_CLIENTS",ru+":"+Client("old","1.25.0.0","RU"));
        using (var ow=new OpenWG()) {
            var games=ow.Scan();
            Package.Install(ow,games[0],delegate {});
            // The payload is found four levels up from the test output directory.
            Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../src/payload/wfx_marks_on_gun.mtmod")), File.ReadAllText(mods+"wfx_marks_on_gun.mtmod"));
            Assert.Equal("mine", File.ReadAllText(config));
            Assert.False(Directory.Exists(old));
            Assert.Throws<InvalidOperationException>(() => Package.Install(ow,games[1],null));
            // Runs a sleep copied into the client folder so Install sees a running client, and the
            // process is killed afterwards.
            File.Copy("/bin/sleep",ru+"/sleep");
            using (var p=Process.Start(ru+"/sleep","9")) try { Assert.Throws<InvalidOperationException>(() => Package.Install(ow,games[0],null)); } finally { p.Kill(); }
        }
    }

    [Fact] public void LicenseIsTheMitText() { Assert.StartsWith("MIT License", new StreamReader(typeof(Package).Assembly.GetManifestResourceStream("WFX.License")).ReadToEnd()); }

    [Fact] public void ForFallsBackToOtherLanguageThenToFallback() {
        Assert.Equal("Привет", new LocalizedText { ru="Привет" }.For(true,"x"));
        // A whitespace-only en counts as missing, so the fallback is returned.
        Assert.Equal("x", new LocalizedText { en=" " }.For(true,"x"));
    }
}
