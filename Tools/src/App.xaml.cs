using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Threading;
using Mods;

namespace Tools {
  public enum Type { Null, Convert, Compress, Decompress }

  public static class extends
  {
    /// <summary>
    /// Only existing paths are counted. A file counts once, and a folder counts every file beneath
    /// it at any depth, up to a subfolder that cannot be listed. Anything else, such as a "/d"
    /// switch, is skipped. Returns {succeeded,
    /// attempted}.
    /// </summary>
    public static int[] all(this string[] args, Type type) {
      // This runs on the worker thread when called from a drop.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

      int done = 0, all = 0;
      foreach(string file in args)
        if (File.Exists(file)) {
          done += mods(file, type) ? 1 : 0;
          all += 1;
        }
        else
        if (Directory.Exists(file))
          try { foreach(string subfile in Directory.EnumerateFiles(file, "*", SearchOption.AllDirectories)) {
            done += mods(subfile, type) ? 1 : 0;
            all += 1;
          } } catch {}

      return new int[] {done, all};
    }

    public static Stream dtx(this string file) {
      Stream ms = new MemoryStream();

      if (File.Exists(file)) {
        using (Stream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
          if (!Mods.extends.DTXViewer(fs, ms, false))
            ms = null;
      }
      else
        return null; return ms;
    }

    static bool mods(string file, Type type) { bool result = false;
      if (!File.Exists(file)) return result;
      // The read handle shares ReadWrite so the same path can be reopened below for writing while
      // it is still open, because Compress and Decompress overwrite the source file in place.
      // A file that cannot be opened, read or written counts as failed.
      try {
      using (Stream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
      using (Stream ms = new MemoryStream()) {
        if (type == Type.Convert)
          try {
            // Any exception during conversion counts the file as failed.
            string ext = Mods.extends.Mods(fs, ms, Path.GetExtension(file)); if (ext != null)
            ms.CopyTo(new FileStream(Path.ChangeExtension(file, ext), FileMode.Create), true);
            result = ext != null;
          }
          catch {}
        else
        if (type == Type.Decompress || type == Type.Compress) {
          bool done = type == Type.Decompress
          ? Mods.extends.Decompress(fs, ms)
          : Mods.extends.Compress(fs, ms);
          if (result = done) ms.CopyTo(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), true);
        }
      } } catch { result = false; } return result;
    }

    public static void CopyTo(this Stream sin, Stream sout, bool bclose) {
      sin.CopyTo(sout); if (bclose) sout.Close();
    }
  }

  // Program class
  public partial class App : Application {

    private void Application_Startup(object sender, StartupEventArgs e) {}

    protected override void OnStartup(StartupEventArgs e) {
      if (e.Args.Length == 0 || e.Args.Length > 0 && Path.GetExtension(e.Args[0]).ToLower().Contains(".dtx")) {
        new MainWindow(e.Args.Length > 0 ? e.Args[0] : null).Show();
      }
      else
      if (e.Args.Length > 0) {
        Type type;
        if (e.Args[0].ToLower() == "/d") type = Type.Decompress; else
        if (e.Args[0].ToLower() == "/c") type = Type.Compress; else
          type = Type.Convert;
        e.Args.all(type);
        // Batch mode ends the process before any window opens, and the exit code is always 0.
        Environment.Exit(0);
      }
    }
  }
}
