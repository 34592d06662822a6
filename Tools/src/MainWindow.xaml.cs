/*
 * Shows one DTX image, or takes dropped files for batch conversion, compression or decompression.
 * The constructor sizes the window and takes its icon from the running executable, then switches
 * to viewer mode if it was given a file. Drops on the tools area run the batch on a background
 * task and report through the dispatcher. The isWorking flag makes both drop handlers ignore drops
 * while a batch is running. The border colour animates as the window gains or loses focus.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;

namespace Tools {
  public partial class MainWindow : Window {

    #pragma warning disable //Resource
    public MainWindow(string file) {
      InitializeComponent();

      this.Width = 250;
      // The starting size is 250 wide, and the height is the top bar plus 100 plus the top and
      // bottom borders.
      this.Height = frTop.Height + 100 + (BorderThickness.Top + BorderThickness.Bottom);

      // The executable's path is built from BaseDirectory plus FriendlyName, and its icon is
      // re-encoded as PNG in memory so that BitmapFrame can read it.
      using (System.Drawing.Bitmap bitmap = System.Drawing.Icon.ExtractAssociatedIcon( // Load resource as stream and set icon
        string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName)
      ).ToBitmap()) {
        MemoryStream ms = new MemoryStream(); bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ico.Source = BitmapFrame.Create(ms);
      }
      if (file != null) setViewer(file);
    }

    /// <summary>
    /// The background task sets isWorking, and both drop handlers check it; ms holds the decoded
    /// image stream from dtx().
    /// </summary>
    bool isWorking = false; Stream ms = null;

    private void Window_Activated(object sender, EventArgs e) {
      ColorAnimation animation = new ColorAnimation();
      animation.From = ((SolidColorBrush)this.BorderBrush).Color;
      animation.To = Color.FromArgb(255, 0, 128, 203);
      animation.Duration = TimeSpan.FromSeconds(0.015);
      this.BorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    private void Window_Deactivated(object sender, EventArgs e) {
      ColorAnimation animation = new ColorAnimation();
      animation.From = ((SolidColorBrush)this.BorderBrush).Color;
      animation.To = Color.FromArgb(255, 128, 128, 128);
      animation.Duration = TimeSpan.FromSeconds(0.015);
      this.BorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    public delegate void StatusCallback(string message); void StatusText(string str)
      {status.Text = str;}

    public delegate void StatusWorkCallback(Cursor cursor); void StatusWork(Cursor cursor)
      {frTools.Cursor = cursor;}

    void setViewer(string file) {
      frControls.Visibility = Visibility.Collapsed;
      frDTX.Visibility = Visibility.Visible;
      Topmost = false;

      // dtx() returns null if the file is missing or cannot be decoded, which leaves the viewer
      // visible but empty.
      ms = file.dtx(); if (ms != null) {
        BitmapFrame img = BitmapFrame.Create(ms);
        Img.Source = img;

        // Both sides must be at least 1024: a 2048x1024 image shows at 1024x512 with " - 50%" in
        // the title, while 2048x512 stays full size.
        bool half = img.Width >= 1024 && img.Height >= 1024;
        Img.Width = half ? img.Width / 2 : img.Width;
        Img.Height = half ? img.Height / 2 : img.Height;

        this.Width = Img.Width + BorderThickness.Left + BorderThickness.Right;
        this.Height = frTop.Height + Img.Height + BorderThickness.Top + BorderThickness.Bottom;


        Title = xTitle.Text = string.Format("Tools - {0}{1}", Path.GetFileName(file), half ? " - 50%" : "");
      }
    }

    private void xDTX_Drop(object sender, DragEventArgs e) {
      if (e.Data.GetDataPresent(DataFormats.FileDrop) && !isWorking) {
        // Only the first dropped path is used, and only if its extension contains ".dtx".
        string[] list = (string[])e.Data.GetData(DataFormats.FileDrop); if (list.Length > 0 && Path.GetExtension(list[0]).ToLower().Contains(".dtx"))
        setViewer(list[0]);
      }
    }

    private void xFiles_Drop(object sender, DragEventArgs e) {
      if (e.Data.GetDataPresent(DataFormats.FileDrop) && !isWorking) {
        // The first of Convert, Decompress, Compress whose IsChecked is true or null wins; if none
        // is checked, Type.Null makes every file count as failed.
        Type type = xConvert.IsChecked ?? true
          ? Type.Convert : xDecompress.IsChecked ?? true
          ? Type.Decompress : xCompress.IsChecked ?? true
          ? Type.Compress
        : Type.Null;
        // The drop data is only valid during the drop, so the paths are read here.
        string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
        Task.Run(() => {
          isWorking = true;

          frTools.Dispatcher.Invoke(new StatusWorkCallback(this.StatusWork), new object[]{Cursors.Wait});
          status.Dispatcher.Invoke(new StatusCallback(this.StatusText), "Start...");
          int[] count = files.all(type);
          status.Dispatcher.Invoke(new StatusCallback(this.StatusText), string.Format("Done: {0}/{1}", count[0], count[1]));
          frTools.Dispatcher.Invoke(new StatusWorkCallback(this.StatusWork), new object[]{Cursors.Hand});
          isWorking = false;
          // isWorking is already cleared, so a new drop may start during this wait before the
          // status resets.
          Thread.Sleep(2*1000);
          status.Dispatcher.Invoke(new StatusCallback(this.StatusText), "Drop Files");
        });
      }
    }
  }
}
