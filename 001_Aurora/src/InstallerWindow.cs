/*
 * Builds and runs a borderless WPF installer window that collects an install folder, a language
 * and a desktop-shortcut choice, then runs the install on a worker task and shows its progress.
 * All UI is built in code inside a fixed 900×620 grid, which a Viewbox scales to the window. Text
 * comes from an embedded JSON table keyed by language code and message key, and ApplyLanguage
 * rewrites every label whenever the language changes. Install hands the captured choices to
 * InstallerEngine, and the engine's progress reaches Report, which throttles it and marshals it to
 * the dispatcher. The running, complete and closeWhenStopped flags tie the Install and Open
 * buttons, Cancel and window closing together.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Aurora {
  public sealed class InstallerWindow : Window {
    /// <summary>
    /// Per-user default under local application data, e.g.
    /// C:\Users\name\AppData\Local\Programs\AURORA-SKY2, so no elevation is needed to write there.
    /// </summary>
    public static readonly string DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AURORA-SKY2");
    /// <summary>
    /// Measures elapsed time for the MB/s figure; restarted when Install starts and again when a
    /// "download-phase" report arrives, so speed counts only from the download phase.
    /// </summary>
    readonly Stopwatch timer = new Stopwatch();
    Grid canvas;
    TextBox folder;
    ComboBox language;
    CheckBox desktop;
    TextBlock heading;
    TextBlock intro;
    TextBlock folderLabel;
    TextBlock requirements;
    TextBlock status;
    TextBlock detail;
    TextBlock percent;
    Button browse;
    Button primary;
    Button cancel;
    Button close;
    ProgressBar bar;
    System.Threading.CancellationTokenSource cancellation;
    /// <summary>
    /// running is true only while Install is awaiting the engine; complete turns true after a
    /// successful install and switches the primary button from install to open.
    /// </summary>
    bool running;
    bool complete;
    /// <summary>
    /// Set when the user tries to close during an install; the finally block in Install closes the
    /// window once the engine has stopped.
    /// </summary>
    bool closeWhenStopped;
    /// <summary>
    /// Outer key is the language code (TH, EN, CN, VI), inner key the message name; loaded once
    /// from the embedded resource in the constructor.
    /// </summary>
    Dictionary<string, Dictionary<string, string>> messages;
    string code = "TH";
    LauncherLocale locale;
    InstallResult result;
    /// <summary>
    /// Written only on the UI thread inside Report's dispatched action.
    /// </summary>
    Progress progress;
    /// <summary>
    /// lastRender and lastPhase throttle Report and are read and written under lock (this), since
    /// Report may be called off the UI thread.
    /// </summary>
    DateTime lastRender;
    string lastPhase = "";
    public InstallerWindow() {
      Icon = AppIcon.Load();
      Title = "AURORA SKY2 — Game installer";
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Background = Brushes.Transparent;
      AllowsTransparency = true;
      // Keeps the window 30 px inside the work area; e.g. a 1366×728 work area gives 900×620,
      // while an 800 px wide one gives 770 wide and the Viewbox shrinks the content to fit.
      Width = Math.Min(900, SystemParameters.WorkArea.Width - 30);
      Height = Math.Min(620, SystemParameters.WorkArea.Height - 30);
      // The locale table must load before ApplyLanguage runs at the end of the constructor,
      // because T indexes it.
      using (var stream = typeof(InstallerWindow).Assembly.GetManifestResourceStream("Aurora.InstallerLocales"))
      using (var sr = new StreamReader(stream))
        messages = Json.Read<Dictionary<string, Dictionary<string, string>>>(sr.ReadToEnd());
      canvas = new Grid { Width = 900, Height = 620, Background = Color("#0B1524") };
      Content = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
      canvas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
      canvas.ColumnDefinitions.Add(new ColumnDefinition());
      var art = new Grid { ClipToBounds = true };
      using (var image = typeof(InstallerWindow).Assembly.GetManifestResourceStream("Aurora.InstallerArt")) {
        var source = new BitmapImage();
        source.BeginInit();
        source.StreamSource = image;
        // OnLoad reads the whole image during EndInit, so the resource stream can be disposed at
        // the end of the using block.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.EndInit();
        source.Freeze();
        // Crop the top of the tall image before UniformToFill scales it.
        var crop = new CroppedBitmap(source, new System.Windows.Int32Rect(0,0,544,887));
        crop.Freeze();
        art.Children.Add(new Image { Source = crop, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center });
      }
      // At 90 degrees the gradient runs from transparent at the top to nearly opaque at the
      // bottom, darkening the area behind the title text.
      art.Children.Add(new Border { Background = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(0, 4, 9, 20), System.Windows.Media.Color.FromArgb(245, 4, 9, 20), 90) });
      var title = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(28,0,28,35) };
      title.Children.Add(new TextBlock { Text = "AURORA", FontFamily = new System.Windows.Media.FontFamily("Georgia"), FontSize = 38, FontStyle = FontStyles.Italic, Foreground = Color("#EED9AA") });
      title.Children.Add(new TextBlock { Text = "SKY2", FontSize = 15, Foreground = Color("#A5BDCE"), Margin = new Thickness(3,4,0,0) });
      art.Children.Add(title);
      canvas.Children.Add(art);
      var panel = new Grid { Margin = new Thickness(36, 28, 36, 28) };
      Grid.SetColumn(panel, 1);
      canvas.Children.Add(panel);
      // Eight auto-height rows except row 5, which takes the remaining height; the progress panel
      // sits in that row and is bottom-aligned, so it stays just above the buttons.
      for (var i = 0; i < 8; i++) panel.RowDefinitions.Add(new RowDefinition { Height = i == 5 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

      var top = new DockPanel { Margin = new Thickness(0,0,0,25) };
      close = Button("×", false);
      close.Width = 36; close.Height = 36; close.Padding = new Thickness(0); close.FontSize = 25;
      DockPanel.SetDock(close, Dock.Right);
      close.Click += (s,e) => Close();
      top.Children.Add(close);
      language = new ComboBox {
        Width = 135, Height = 34, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 14,
        Margin = new Thickness(0,0,8,0)
      };
      // Item order must match the code array in ApplyLanguage: index 0 is TH, 1 EN, 2 CN, 3 VI.
      foreach (var label in new[] { "ไทย", "English", "简体中文", "Tiếng Việt" }) language.Items.Add(label);
      language.SelectedIndex = 0;
      // Fires only after this handler is attached, so setting SelectedIndex above does not run
      // ApplyLanguage before the other controls exist.
      language.SelectionChanged += (s,e) => ApplyLanguage();
      top.Children.Add(language);
      At(panel, top, 0);

      var hero = new StackPanel();
      heading = Text(28, "#EDE4D0"); heading.FontWeight = FontWeights.SemiBold;
      intro = Text(15, "#A7BCCE"); intro.Margin = new Thickness(0,9,0,24);
      hero.Children.Add(heading); hero.Children.Add(intro);
      At(panel, hero, 1);

      var folderBlock = new StackPanel();
      folderLabel = Text(14, "#D5DFE8"); folderBlock.Children.Add(folderLabel);
      var row = new Grid { Margin = new Thickness(0,9,0,0) };
      row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
      folder = new TextBox { Text = DefaultFolder, Height = 42, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10,4,10,4), FontSize = 14, Background = Color("#111F31"), Foreground = Color("#E6EDF3"), BorderBrush = Color("#41546C"), BorderThickness = new Thickness(1) };
      row.Children.Add(folder);
      browse = Button("", false); browse.Margin = new Thickness(9,0,0,0); browse.Padding = new Thickness(6);
      Grid.SetColumn(browse, 1); row.Children.Add(browse);
      browse.Click += (s,e) => Browse();
      folderBlock.Children.Add(row); At(panel, folderBlock, 2);

      requirements = Text(13, "#93A9BD");
      requirements.Margin = new Thickness(0,12,0,18);
      At(panel, requirements, 3);

      desktop = new CheckBox { Foreground = Color("#D5DFE8"), FontSize = 14, IsChecked = true, Margin = new Thickness(0,0,0,22) };
      At(panel, desktop, 4);

      var progressPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0,0,0,24) };
      status = Text(16, "#E8D7AC"); status.FontWeight = FontWeights.SemiBold;
      progressPanel.Children.Add(status);
      detail = Text(13, "#A7BCCE"); detail.Margin = new Thickness(0,7,0,12); detail.MinHeight = 42;
      progressPanel.Children.Add(detail);
      bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Foreground = Color("#A9D6DC"), Background = Color("#26384B"), BorderThickness = new Thickness(0) };
      progressPanel.Children.Add(bar);
      percent = Text(13, "#A7BCCE");
      percent.HorizontalAlignment = HorizontalAlignment.Right; percent.Margin = new Thickness(0,8,0,0);
      progressPanel.Children.Add(percent);
      At(panel, progressPanel, 5);

      var actions = new Grid();
      actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(265) });
      cancel = Button("", false);
      cancel.HorizontalAlignment = HorizontalAlignment.Left;
      // Cancel is shown only while running; cancelling requests stop through the token, and the
      // final status is set in Install's catch block once the engine returns.
      cancel.Click += (s,e) => { if (running) { cancellation.Cancel(); status.Text = T("stopping"); } else Close(); };
      actions.Children.Add(cancel);
      primary = Button("", true);
      Grid.SetColumn(primary, 1); actions.Children.Add(primary);
      // The same button installs and then, after success, launches AuroraLauncher.exe from the
      // install root and closes the installer; a launch failure keeps the window open with an
      // error.
      primary.Click += async (s,e) => {
        if (complete) {
          try {
            Process.Start(new ProcessStartInfo(Path.Combine(result.root, "AuroraLauncher.exe")) { WorkingDirectory = result.root, UseShellExecute = true });
            Close();
          } catch { status.Text = T("error"); detail.Text = T("openFailed"); }
          return;
        }
        // Install disables this button itself, so a second click cannot start a second install.
        await Install();
      };
      At(panel, actions, 6);

      // Dragging from the right panel only starts when the panel background itself is clicked, so
      // clicks on its child controls still reach those controls.
      panel.MouseLeftButtonDown += (s,e) => { if (e.OriginalSource == panel) DragMove(); };
      // DragMove requires the left button to be down, hence the state check.
      art.MouseLeftButtonDown += (s,e) => { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
      Closing += (s,e) => {
        // Vetoes the close while the engine is running; the window closes later from Install's
        // finally block after cancellation completes.
        if (running) { e.Cancel = true; closeWhenStopped = true; cancellation.Cancel(); status.Text = T("stopping"); }
      };
      // Styling must come before ApplyLanguage, which fills in all text and sets the initial ready
      // status.
      StyleLanguage(); ApplyLanguage();
    }
    /// <summary>
    /// Parses a hex colour such as "#0B1524" into a brush; a new brush is made on every call.
    /// </summary>
    static Brush Color(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }
    static TextBlock Text(double size, string color) {
      return new TextBlock { FontSize = size, Foreground = Color(color), TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.65 };
    }
    static void At(Grid grid, UIElement child, int row) { Grid.SetRow(child, row); grid.Children.Add(child); }
    /// <summary>
    /// Creates a flat button whose template replaces the default chrome: the border takes the
    /// button's Background, the content's margin follows Padding, and opacity drops to 0.8 on hover
    /// and 0.5 when disabled.
    /// </summary>
    static Button Button(string text, bool primary) {
      var b = new Button {
        Content = text, Padding = new Thickness(15,11,15,11), FontSize = 15, FontWeight = FontWeights.SemiBold,
        Cursor = System.Windows.Input.Cursors.Hand,
        Background = Color(primary ? "#D8C38E" : "#17283B"),
        Foreground = Color(primary ? "#102033" : "#D8E3EC"),
        BorderThickness = new Thickness(0)
      };
      var template = new ControlTemplate(typeof(Button));
      var border = new FrameworkElementFactory(typeof(Border));
      border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
      border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
      var content = new FrameworkElementFactory(typeof(ContentPresenter));
      content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
      content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
      content.SetBinding(FrameworkElement.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
      border.AppendChild(content);
      template.VisualTree = border;
      var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
      hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
      template.Triggers.Add(hover);
      var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
      disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
      template.Triggers.Add(disabled);
      b.Template = template;
      return b;
    }
    /// <summary>
    /// Looks up the current language's text; Dictionary's indexer throws KeyNotFoundException if
    /// the code or key is absent from the table.
    /// </summary>
    string T(string key) { return messages[code][key]; }
    void ApplyLanguage() {
      // Math.Max guards a SelectedIndex of -1 by falling back to TH.
      code = new[] { "TH", "EN", "CN", "VI" }[Math.Max(0, language.SelectedIndex)];
      // Locale data and font are loaded for the chosen code from a fixed folder under the temp
      // path.
      locale = LauncherLocale.Load(Path.Combine(Path.GetTempPath(), "AuroraSky2Installer"), code);
      FontFamily = LauncherLocale.Font(Path.Combine(Path.GetTempPath(), "AuroraSky2Installer"), code);
      heading.Text = T(complete ? "complete" : "heading");
      intro.Text = T("intro");
      folderLabel.Text = T("folder");
      browse.Content = T("browse");
      desktop.Content = T("shortcut");
      requirements.Text = T("requirements");
      cancel.Content = T("cancel");
      cancel.Visibility = running ? Visibility.Visible : Visibility.Hidden;
      primary.Content = T(complete ? "open" : "install");
      // Status and detail are reset only while idle, so switching language never overwrites an
      // error, cancellation or completion message.
      if (!running && !complete) {
        status.Text = T("ready");
        detail.Text = T("readyDetail");
        percent.Text = "";
      }
      close.ToolTip = T("close");
      System.Windows.Automation.AutomationProperties.SetName(close, T("close"));
      System.Windows.Automation.AutomationProperties.SetName(folder, T("folder"));
      System.Windows.Automation.AutomationProperties.SetName(language, "Language");
    }
    /// <summary>
    /// Gives the language ComboBox a code-built dark template so both the closed box and its
    /// drop-down match the window colours.
    /// </summary>
    void StyleLanguage() {
      language.Foreground = Color("#DCE7F0");
      language.Background = Color("#17283B");
      // Replace the whole visual tree of the ComboBox, including the popup,
      // so the closed control and its drop-down follow the dark palette.
      var controlTemplate = new ControlTemplate(typeof(ComboBox));
      var grid = new FrameworkElementFactory(typeof(Grid));

      var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
      // Two-way binding to IsDropDownOpen lets a click on the toggle open the drop-down and lets
      // the ComboBox close it again.
      toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
        new System.Windows.Data.Binding("IsDropDownOpen") {
          RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
          Mode = System.Windows.Data.BindingMode.TwoWay
        });
      var toggleTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
      var toggleBorder = new FrameworkElementFactory(typeof(Border));
      toggleBorder.SetValue(Border.BackgroundProperty, Color("#17283B"));
      toggleBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
      toggleTemplate.VisualTree = toggleBorder;
      toggle.SetValue(Control.TemplateProperty, toggleTemplate);
      grid.AppendChild(toggle);

      // Shows SelectionBoxItem, the ComboBox's current selection; hit testing is off here and on
      // the arrow so clicks fall through to the toggle underneath.
      var selected = new FrameworkElementFactory(typeof(ContentPresenter));
      selected.SetBinding(ContentPresenter.ContentProperty,
        new System.Windows.Data.Binding("SelectionBoxItem") {
          RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
      selected.SetValue(FrameworkElement.MarginProperty, new Thickness(10,3,26,3));
      selected.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
      selected.SetValue(IsHitTestVisibleProperty, false);
      grid.AppendChild(selected);

      var arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
      arrow.SetValue(System.Windows.Shapes.Path.DataProperty,
        Geometry.Parse("M 0,0 L 4,4 L 8,0"));
      arrow.SetValue(System.Windows.Shapes.Path.StrokeProperty, Color("#B2C5D6"));
      arrow.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 1.5);
      arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty,
        System.Windows.HorizontalAlignment.Right);
      arrow.SetValue(FrameworkElement.VerticalAlignmentProperty,
        System.Windows.VerticalAlignment.Center);
      arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0,0,10,0));
      arrow.SetValue(IsHitTestVisibleProperty, false);
      grid.AppendChild(arrow);

      var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
      // PART_Popup is the template part name the ComboBox looks for to find its drop-down.
      popup.Name = "PART_Popup";
      popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty,
        System.Windows.Controls.Primitives.PlacementMode.Bottom);
      popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
      popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
        new System.Windows.Data.Binding("IsDropDownOpen") {
          RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
      var popupBorder = new FrameworkElementFactory(typeof(Border));
      popupBorder.SetValue(Border.BackgroundProperty, Color("#17283B"));
      // Fixed to match the ComboBox's width of 135 set in the constructor.
      popupBorder.SetValue(FrameworkElement.WidthProperty, 135.0);
      var itemsHost = new FrameworkElementFactory(typeof(StackPanel));
      // Marks this StackPanel as the panel that holds the generated ComboBoxItems; without it the
      // drop-down would show no entries.
      itemsHost.SetValue(Panel.IsItemsHostProperty, true);
      popupBorder.AppendChild(itemsHost);
      popup.AppendChild(popupBorder);
      grid.AppendChild(popup);

      controlTemplate.VisualTree = grid;
      language.Template = controlTemplate;
      // Drop-down items use the same dark palette as the closed control.
      var itemStyle = new Style(typeof(ComboBoxItem));
      itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Color("#DCE7F0")));
      itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Color("#17283B")));
      itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10,7,10,7)));
      language.ItemContainerStyle = itemStyle;
    }
    /// <summary>
    /// Uses the WinForms folder dialog and starts from the typed folder if it exists, otherwise
    /// local application data.
    /// </summary>
    void Browse() {
      using (var dialog = new System.Windows.Forms.FolderBrowserDialog()) {
        dialog.Description = T("folder");
        dialog.SelectedPath = Directory.Exists(folder.Text)
          ? folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        dialog.ShowNewFolderButton = true;
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
          folder.Text = Path.Combine(dialog.SelectedPath, "AURORA-SKY2");
      }
    }
    /// <summary>
    /// Maps a raw progress report to a phase key that is also a message key, skips redundant
    /// updates, and posts the rest to the UI thread.
    /// </summary>
    void Report(Progress p) {
      // Coalesce frequent updates within the same phase to one refresh per 100 ms.
      var phase = p.text.StartsWith("retry:") ? "retrying"
        : p.text == "complete" ? "complete"
        : p.text == "finishing" ? "finishing"
        : p.bytes ? "downloading"
        : (p.text.StartsWith("ติดตั้ง ") || p.text == "กำลังติดตั้งแพตช์") ? "installing"
        : p.text.StartsWith("ตรวจ") ? "checking" : "connecting";
      lock (this) {
        // A report is skipped only when it has the same phase as the last rendered one, comes
        // within 100 ms of it, and is not the last step (done == total); a phase change or final
        // step is always drawn.
        if (phase == lastPhase && (DateTime.UtcNow - lastRender).TotalMilliseconds < 100 && p.done != p.total)
          return;
        lastRender = DateTime.UtcNow;
        lastPhase = phase;
      }
      // BeginInvoke queues the update without blocking the calling thread; WPF controls may only
      // be touched on the dispatcher thread.
      Dispatcher.BeginInvoke(new Action(() => {
        progress = p;
        if (p.text == "download-phase") timer.Restart();
        status.Text = T(phase);
        bar.IsIndeterminate = false;
        // e.g. done 512 and total 2048 give 25; total 0 gives 0, avoiding division by zero.
        bar.Value = p.total > 0 ? 100.0 * p.done / p.total : 0;
        // The label is capped at 100% even if done passes total.
        percent.Text = (p.total > 0 ? Math.Min(100.0, 100.0 * p.done / p.total) : 0).ToString("N0") + "%";
        // Byte counts show in GiB and speed in MiB per second since the timer's last restart; e.g.
        // 512 MiB after 8 s shows 64.0 MB/s, and the 0.1 s floor keeps the first reports finite.
        if (p.bytes)
          detail.Text = (p.done / 1024.0 / 1024 / 1024).ToString("N2") + " / " + (p.total / 1024.0 / 1024 / 1024).ToString("N2") + " GB · " + (p.done / 1024.0 / 1024 / Math.Max(.1, timer.Elapsed.TotalSeconds)).ToString("N1") + " MB/s";
        else detail.Text = p.total > 0 ? p.done.ToString("N0") + " / " + p.total.ToString("N0") + " " + T("files") : T("keepOpen");
      }));
    }
    /// <summary>
    /// Locks the form, runs the engine on a worker task, and then shows completion, cancellation or
    /// a mapped error; the finally block always restores the controls and honours a pending close.
    /// </summary>
    async Task Install() {
      running = true;
      complete = false;
      cancellation = new System.Threading.CancellationTokenSource();
      timer.Restart();
      cancel.Content = T("cancel");
      cancel.Visibility = Visibility.Visible;
      primary.IsEnabled = false;
      language.IsEnabled = false;
      desktop.IsEnabled = browse.IsEnabled = folder.IsEnabled = false;
      status.Text = T("connecting");
      detail.Text = T("keepOpen");
      bar.IsIndeterminate = false;
      bar.Value = 0;
      percent.Text = "0%";
      lastPhase = "";
      // Folder, language and shortcut choices are read here on the UI thread, because the worker
      // task must not touch the controls.
      var destination = folder.Text;
      var selected = code;
      var shortcut = desktop.IsChecked == true;
      try {
        // The engine runs off the UI thread so the window keeps repainting and handling Cancel
        // while it works.
        result = await System.Threading.Tasks.Task.Run(() =>
          InstallerEngine.Production(destination, Report)
            .Install(cancellation.Token, shortcut, selected, true));
        complete = true;
        heading.Text = T("complete");
        status.Text = T("complete");
        detail.Text = T("completeDetail");
        bar.IsIndeterminate = false; bar.Value = 100; percent.Text = "100%";
        primary.Content = T("open");
        // Shows the root the engine actually installed into, which is also where the Open button
        // starts the launcher.
        folder.Text = result.root;
      } catch (Exception ex) {
        // Appends the full exception to .aurora/install-errors.log under the validated folder; any
        // failure while logging is swallowed so it cannot hide the original error.
        try {
          var safe = InstallerEngine.ValidateRoot(destination);
          var log = PatchEngine.SafePath(safe, ".aurora/install-errors.log", true);
          Directory.CreateDirectory(Path.GetDirectoryName(log));
          File.AppendAllText(log, DateTimeOffset.Now + " " + ex + Environment.NewLine);
        } catch { }
        bar.IsIndeterminate = false;
        // Cancellation is checked first, so an exception thrown by a stop request reads as
        // cancelled rather than as an error.
        if (cancellation.IsCancellationRequested) { status.Text = T("cancelled"); detail.Text = T("resume"); }
        else {
          status.Text = T("error");
          var message = ex.Message ?? "";
          // Known messages are matched by text; for free space, the first "<number> GB" in the
          // message is appended, e.g. "... needs 40 GB" adds "40 GB", and other errors go to
          // LauncherLocale.Error.
          detail.Text = message.StartsWith("Not enough free space") ? T("space") + " " + System.Text.RegularExpressions.Regex.Match(message, @"\d+ GB").Value
            : (message.Contains("launcher") || message.Contains("different server")) ? T("folderConflict")
            : (message.Contains("links") || message.Contains("Choose")) ? T("folderError")
            : locale.Error(ex, "update");
        }
      } finally {
        running = false;
        timer.Stop();
        cancel.Visibility = Visibility.Hidden;
        primary.IsEnabled = true;
        language.IsEnabled = true;
        // After success the folder controls stay disabled, so the displayed root cannot be edited
        // before Open is clicked.
        if (!complete) desktop.IsEnabled = browse.IsEnabled = folder.IsEnabled = true;
        // running is already false here, so the Closing handler lets this close go through.
        if (closeWhenStopped) Close();
      }
    }
    /// <summary>
    /// WPF requires a single-threaded apartment for the UI thread.
    /// </summary>
    [STAThread] public static void Main() {
      // Replaces the process-wide set of allowed protocols for ServicePointManager-based web
      // requests with TLS 1.2 only.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
      new Application().Run(new InstallerWindow());
    }
  }
}
