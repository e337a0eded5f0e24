/*
 * Command-line entry point: "--verify" and "--scan" write JSON to the given path, "--license"
 * shows an embedded text resource, "--render" saves four PNG snapshots of the setup window, and
 * any other arguments run the interactive setup window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        try {
            // Verify runs first, so the output file is written only if it returns without
            // throwing.
            if (args.Length==2 && args[0]=="--verify") { Package.Verify(); File.WriteAllText(args[1],"{\"verified\":true}"); return 0; }
            if (args.Length==2 && args[0]=="--scan") { using(var e=new OpenWG()) File.WriteAllText(args[1],Package.Json.Serialize(e.Scan()),System.Text.Encoding.UTF8); return 0; }
            if (args.Length==1 && args[0]=="--license") { using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("WFX.License"))) MessageBox.Show(r.ReadToEnd(),"OpenWG.Utils · MIT"); return 0; }
            var app=new Application();
            // Uses a null OpenWG; each Render captures the screen set by the call before it,
            // ending on the finished screen.
            if (args.Length==2 && args[0]=="--render") { Directory.CreateDirectory(args[1]); var sw=new SetupWindow(null,true); sw.Render(Path.Combine(args[1],"00-welcome.png"),144); sw.ShowGameScreen(); sw.Render(Path.Combine(args[1],"01-game.png"),144); sw.State(63,"Проверка · wfx_marks_on_gun.mtmod"); sw.Render(Path.Combine(args[1],"02-progress.png"),144); sw.Finish(); sw.Render(Path.Combine(args[1],"03-done.png"),144); return 0; }
            // The OpenWG instance is disposed once Run returns.
            using(var ow=new OpenWG()) return app.Run(new SetupWindow(ow,false));
        } catch (Exception ex) { if (args.Length>0) { try { File.WriteAllText(args[args.Length-1]+".error.txt",ex.ToString(),System.Text.Encoding.UTF8); } catch {} return 1; } MessageBox.Show(ex.Message, Package.AppName+" · Ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Hand); return 1; }
    }
}
