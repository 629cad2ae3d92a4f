/*
 * Runs a borderless WPF wizard that installs the browser from a payload or, when no payload is
 * given, removes an existing installation. Every page change goes through ShowStep, which resets
 * the shared footer buttons, builds a fresh page into the host border and redraws the step list in
 * the sidebar. The Next, Back, Cancel and close buttons dispatch on the current step. The Options
 * page and the uninstall confirmation hand off to RunWork, which runs the Setup work on a pool
 * thread while a 40 ms timer animates the progress page. The worker reports through Report, which
 * marshals values onto the UI thread, and the timer moves to the follow-up step or the error page
 * once the work has finished and the minimum display time has passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace EmberSetup
{
    /// <summary>
    /// All page builders, the timer and the worker callbacks share this class's fields. _options
    /// and the checked states survive page rebuilds, while the controls held in _dirBox, _accept
    /// and _deleteData are replaced each time their page is built.
    /// </summary>
    public sealed class SetupWindow : Window
    {
        /// <summary>
        /// Install steps run from Welcome through Done, and uninstall steps run from
        /// UninstallConfirm through UninstallDone. Error serves both flows, and Stay is the end
        /// page shown when the user keeps the installation.
        /// </summary>
        private enum Step { Welcome, License, Options, Installing, Done, Error, UninstallConfirm, Uninstalling, UninstallDone, Stay }

        /// <summary>
        /// Null selects uninstaller mode through _isUninstaller, and StartInstall returns at once
        /// when it is null.
        /// </summary>
        private readonly Payload _payload;
        /// <summary>
        /// _selfPath and _uninstallDir are passed unchanged to Setup.ScheduleSelfDelete after a
        /// finished removal; _uninstallDir is also the folder that StartUninstall hands to
        /// Setup.Uninstall.
        /// </summary>
        private readonly string _selfPath;
        private readonly string _uninstallDir;
        private readonly bool _isUninstaller;

        /// <summary>
        /// This single options object is shared across the whole run. The Options page writes into
        /// it, StartInstall stores the normalized InstallDir and passes this same instance to the
        /// worker, and the Done step reads LaunchAfter, DesktopShortcut and RegisterBrowser from
        /// it.
        /// </summary>
        private readonly InstallOptions _options = new InstallOptions();
        private Step _step;

        /// <summary>
        /// Holds one page at a time; ShowStep replaces its Child on every step change.
        /// </summary>
        private readonly Border _pageHost = new Border();
        private readonly StackPanel _stepList = new StackPanel { Margin = new Thickness(0, 34, 0, 0) };
        /// <summary>
        /// _bar, _percent, _joke and _detail are created once and moved into each new progress
        /// page. This lets the timer and Report update them without knowing which page instance is
        /// shown.
        /// </summary>
        private readonly WidgetFactory.Bar _bar = new WidgetFactory.Bar();
        private readonly TextBlock _percent = WidgetFactory.Txt("", 14, true, WidgetFactory.Accent, new Thickness(0, 12, 0, 4));
        private readonly TextBlock _joke = WidgetFactory.Txt("", 17, false, WidgetFactory.Text, new Thickness(0, 26, 0, 6));
        private readonly TextBlock _detail = WidgetFactory.Txt("", 12, false, WidgetFactory.Faint, new Thickness(0));
        /// <summary>
        /// Drives the progress animation at 25 ticks per second. RunWork starts it, and Ticker_Tick
        /// stops it when it leaves the progress page.
        /// </summary>
        private readonly DispatcherTimer _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>
        /// _real is the last fraction the worker reported, from 0 to 1. _started anchors the
        /// minimum display time, and _lastJoke and _jokeIndex rotate the joke lines.
        /// </summary>
        private double _real;
        private DateTime _started;
        private DateTime _lastJoke;
        private int _jokeIndex;
        /// <summary>
        /// The UI thread sets this only after the worker returns. The worker sets _workError before
        /// that, so once _workDone is true the error state no longer changes.
        /// </summary>
        private bool _workDone;
        private Exception _workError;
        private string[] _jokes = Jokes.Install;
        /// <summary>
        /// Minimum number of seconds the bar needs to reach 100 %; StartInstall sets it to 7 and
        /// StartUninstall to 4 before each run.
        /// </summary>
        private double _minSeconds = 7;

        private TextBox _dirBox;
        private CheckBox _accept;
        private CheckBox _deleteData;
        /// <summary>
        /// Makes sure the self-deletion is scheduled at most once, however often the Closing
        /// handler runs after a removal.
        /// </summary>
        private bool _selfDeleteScheduled;

        private readonly Button _back, _next, _cancel, _close;

        public SetupWindow(Payload payload, string selfPath, string uninstallDir)
        {
            _payload = payload;
            _selfPath = selfPath;
            _uninstallDir = uninstallDir;
            // With no payload this executable acts as the uninstaller. The flag picks the title,
            // the sidebar labels, the start page and the step-list mapping.
            _isUninstaller = payload == null;

            // Offers the folder of an earlier installation first, so an update lands in the same
            // place; otherwise the default folder is used.
            _options.InstallDir = Setup.ExistingInstallDir() ?? Setup.DefaultInstallDir;

            Title = _isUninstaller ? "Huan deinstallieren" : "Huan – Setup";
            Width = 780; Height = 520;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = WidgetFactory.Background;
            Foreground = WidgetFactory.Text;
            FontFamily = WidgetFactory.Font;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            var logo = WidgetFactory.Logo();
            // Without a logo the window keeps its default icon and the sidebar leaves out the
            // image.
            if (logo != null) Icon = logo;

            WidgetFactory.RoundWindow(this);
            // Replaces the system frame with a 48-pixel caption strip. BuildLayout gives the first
            // row of the main area the same 48-pixel height so the close button sits inside it,
            // and the zero resize border matches NoResize.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 48,
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                ResizeBorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            // Each footer button only forwards to a dispatcher that acts on _step at click time;
            // for example, Cancel starts the removal on the uninstall confirmation page.
            _back = WidgetFactory.Btn("Zurück", false, delegate { GoBack(); });
            _next = WidgetFactory.Btn("Weiter", true, delegate { GoNext(); });
            _cancel = WidgetFactory.Btn("Abbrechen", false, delegate { AskCancel(); });
            // Stands in for the system caption buttons, which the chrome does not draw; its
            // template paints the background red on hover.
            _close = new Button
            {
                Content = "✕", Width = 46, Height = 40, FontSize = 13,
                Style = new Style(typeof(Button)) { Setters = { new Setter(ForegroundProperty, WidgetFactory.DimBrush) } },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Template = CloseTemplate()
            };
            _close.Click += delegate { CloseClicked(); };
            // Without this, the WindowChrome caption area would take clicks on the button as
            // window drags instead of passing them to it.
            WindowChrome.SetIsHitTestVisibleInChrome(_close, true);

            Content = BuildLayout(logo);

            _ticker.Tick += Ticker_Tick;

            // Every close request, including keyboard shortcuts, is refused while work runs. After
            // a finished removal, closing hands the uninstaller to SelfDelete; after a failed
            // removal (Error step) nothing is scheduled.
            Closing += delegate(object sender, CancelEventArgs e)
            {
                if (_step == Step.Installing || _step == Step.Uninstalling) { e.Cancel = true; return; }
                if (_step == Step.UninstallDone) SelfDelete();
            };

            // Runs last, so all buttons and the step list already exist when ShowStep touches
            // them.
            ShowStep(_isUninstaller ? Step.UninstallConfirm : Step.Welcome);
        }

        // -------------------------------------------------------------- Layout

        private UIElement BuildLayout(ImageSource logo)
        {
            // Two columns: a fixed 250-pixel sidebar with the brand and step list, and a main area
            // that takes the rest of the 780-pixel window width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Seitenbalken
            var side = new Border
            {
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#3A0F1F"),
                                                     (Color)ColorConverter.ConvertFromString("#120E18"), 65),
                BorderBrush = WidgetFactory.Line, BorderThickness = new Thickness(0, 0, 1, 0)
            };
            var sidePanel = new DockPanel { Margin = new Thickness(28, 36, 24, 24) };

            var tagline = WidgetFactory.Txt("Ein Huan ist nie alleine.", 12, false, WidgetFactory.Faint, new Thickness(0));
            tagline.FontStyle = FontStyles.Italic;
            // Added first and docked to the bottom, so the brand panel added afterwards fills the
            // space above it.
            DockPanel.SetDock(tagline, Dock.Bottom);
            sidePanel.Children.Add(tagline);

            var brand = new StackPanel();
            if (logo != null)
                brand.Children.Add(new Image
                {
                    Source = logo, Width = 76, Height = 76, HorizontalAlignment = HorizontalAlignment.Left,
                    Effect = WidgetFactory.Glow((Color)ColorConverter.ConvertFromString("#FA1E4E"), 30)
                });
            brand.Children.Add(WidgetFactory.Txt("Huan", 34, true, WidgetFactory.Text, new Thickness(0, 14, 0, 2)));
            brand.Children.Add(WidgetFactory.Txt(_isUninstaller ? "Deinstallation" : "Mission: Rettung der Erde · v" + Setup.Version,
                13, false, WidgetFactory.DimBrush, new Thickness(0)));
            // _stepList is placed in the tree only here; UpdateStepList replaces just its
            // children.
            brand.Children.Add(_stepList);
            sidePanel.Children.Add(brand);
            side.Child = sidePanel;
            grid.Children.Add(side);

            // Hauptbereich
            var main = new Grid();
            Grid.SetColumn(main, 1);
            // Row 0 matches the 48-pixel caption height, row 1 holds the page and takes the
            // remaining height, and row 2 sizes itself to the footer buttons.
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Added without a row, so it lands in caption row 0 and is pushed to the top-right
            // corner by its own alignment.
            main.Children.Add(_close);

            _pageHost.Margin = new Thickness(40, 0, 40, 0);
            Grid.SetRow(_pageHost, 1);
            main.Children.Add(_pageHost);

            var bottom = new DockPanel { Margin = new Thickness(40, 12, 40, 28), LastChildFill = false };
            Grid.SetRow(bottom, 2);
            // LastChildFill is off so no button stretches. Next is docked right before Back, which
            // puts Back to the left of Next with its 10-pixel right margin as the gap.
            DockPanel.SetDock(_cancel, Dock.Left); bottom.Children.Add(_cancel);
            DockPanel.SetDock(_next, Dock.Right); bottom.Children.Add(_next);
            _back.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(_back, Dock.Right); bottom.Children.Add(_back);
            main.Children.Add(bottom);

            grid.Children.Add(main);
            return new Border { BorderBrush = WidgetFactory.Line, BorderThickness = new Thickness(1), Child = grid };
        }

        /// <summary>
        /// Builds the close-button template in code: a Border named Bd whose background is
        /// template-bound to the button's Background, holding centered content. The hover trigger
        /// targets Bd by name to paint it red and sets the button's own foreground to white, which
        /// takes precedence over the dim style setter while the mouse is over it.
        /// </summary>
        private static ControlTemplate CloseTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, WidgetFactory.Hex("#E81123"), "Bd"));
            hover.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
            t.Triggers.Add(hover);
            return t;
        }

        /// <summary>
        /// Rebuilds the sidebar list on every step change. Entries before the active index show a
        /// check mark, the active one is filled and bold, and later ones show their number in a
        /// faint outline.
        /// </summary>
        private void UpdateStepList()
        {
            _stepList.Children.Clear();
            string[] labels = _isUninstaller ?
                new[] { "Bestätigen", "Entfernen", "Fertig" } :
                new[] { "Willkommen", "Lizenz (sehr wichtig)", "Optionen", "Installation", "Rettung der Erde" };

            int active;
            switch (_step)
            {
                // Several steps share a marker position. Stay marks the first uninstall entry and
                // Error the entry whose work failed (installation, or removal in the uninstaller),
                // so the list never points past its labels.
                case Step.Welcome: case Step.UninstallConfirm: case Step.Stay: active = 0; break;
                case Step.License: case Step.Uninstalling: active = 1; break;
                case Step.Options: case Step.UninstallDone: active = 2; break;
                case Step.Installing: case Step.Error: active = _isUninstaller ? 1 : 3; break;
                // Done marks the last of the five install labels, so every earlier entry shows as
                // finished.
                case Step.Done: active = 4; break;
                default: active = 0; break;
            }
            for (int i = 0; i < labels.Length; i++)
            {
                // Example: at Options, active is 2, so entries 0 and 1 show check marks, entry 2
                // is highlighted, and entries 3 and 4 show the numbers 4 and 5.
                bool isActive = i == active, done = i < active;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
                row.Children.Add(new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = isActive ? WidgetFactory.Accent : (done ? WidgetFactory.AccentSoft : Brushes.Transparent),
                    BorderBrush = isActive || done ? WidgetFactory.Accent : WidgetFactory.Faint, BorderThickness = new Thickness(1.5),
                    Child = new TextBlock
                    {
                        Text = done ? "✓" : (i + 1).ToString(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = isActive ? Brushes.White : (done ? WidgetFactory.Accent : WidgetFactory.Faint),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                });
                row.Children.Add(new TextBlock
                {
                    Text = labels[i], Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13.5, FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = isActive ? WidgetFactory.Text : (done ? WidgetFactory.DimBrush : WidgetFactory.Faint)
                });
                _stepList.Children.Add(row);
            }
        }

        /// <summary>
        /// Resets the footer to a hidden Back button, enabled Next and Cancel buttons and an
        /// enabled close button, then each case changes only what differs. Every case builds a new
        /// page object, so any state that must outlive a page has to live in fields such as
        /// _options or be copied over, as LicensePage does for the checkbox.
        /// </summary>
        private void ShowStep(Step step)
        {
            _step = step;
            _back.Visibility = Visibility.Hidden;
            _next.Visibility = Visibility.Visible;
            _next.IsEnabled = true;
            _cancel.Visibility = Visibility.Visible;
            _cancel.IsEnabled = true;
            _close.IsEnabled = true;

            switch (step)
            {
                case Step.Welcome:
                    _next.Content = "Los geht's";
                    _pageHost.Child = WelcomePage();
                    break;
                case Step.License:
                    _back.Visibility = Visibility.Visible;
                    _next.Content = "Weiter";
                    _pageHost.Child = LicensePage();
                    // This must run after LicensePage, which replaces _accept with a new checkbox
                    // that carries over the old checked state; returning to this page after
                    // accepting keeps Next enabled.
                    _next.IsEnabled = _accept != null && _accept.IsChecked == true;
                    break;
                case Step.Options:
                    _back.Visibility = Visibility.Visible;
                    _next.Content = "Installieren 🔥";
                    _pageHost.Child = OptionsPage();
                    break;
                case Step.Installing:
                case Step.Uninstalling:
                    // With Next and Cancel hidden and the close button disabled, no control can
                    // leave this page; only Ticker_Tick moves on.
                    _next.Visibility = Visibility.Hidden;
                    _cancel.Visibility = Visibility.Hidden;
                    _close.IsEnabled = false;
                    _pageHost.Child = ProgressPage(step == Step.Uninstalling);
                    break;
                case Step.Done:
                    _cancel.Visibility = Visibility.Hidden;
                    _next.Content = _options.LaunchAfter ? "Erde retten 🌍" : "Fertig";
                    _pageHost.Child = DonePage();
                    break;
                case Step.Error:
                    _cancel.Visibility = Visibility.Hidden;
                    _next.Content = "Schließen";
                    _pageHost.Child = ErrorPage();
                    break;
                case Step.UninstallConfirm:
                    _next.Content = "Nein, ich bleibe! 🔥";
                    // Here the Cancel button confirms the removal: AskCancel starts the uninstall
                    // on this step, while Next keeps the installation.
                    _cancel.Content = "Ja, deinstallieren";
                    _pageHost.Child = UninstallConfirmPage();
                    break;
                case Step.Stay:
                    _cancel.Visibility = Visibility.Hidden;
                    _next.Content = "Schließen";
                    _pageHost.Child = StayPage();
                    break;
                case Step.UninstallDone:
                    _cancel.Visibility = Visibility.Hidden;
                    _next.Content = "Schließen";
                    _pageHost.Child = UninstallDonePage();
                    break;
            }
            UpdateStepList();
        }

        /// <summary>
        /// Builds the shared page header; the title gets a 6-pixel gap when a subtitle follows and
        /// 16 pixels otherwise.
        /// </summary>
        private static StackPanel Page(string title, string subtitle = null)
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0) };
            p.Children.Add(WidgetFactory.Txt(title, 26, true, WidgetFactory.Text, new Thickness(0, 0, 0, subtitle != null ? 6 : 16)));
            if (subtitle != null) p.Children.Add(WidgetFactory.Txt(subtitle, 14, false, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 18)));
            return p;
        }

        private UIElement WelcomePage()
        {
            var p = Page("Willkommen bei Huan 🌍");
            p.Children.Add(WidgetFactory.Txt("Du bist nur noch wenige Klicks davon entfernt, die Erde zu retten. " +
                                  "Okay – zumindest vor nervigen Werbebannern, gefräßigen RAM-Monstern " +
                                  "und Trackern, die viel zu neugierig sind.", 15, false));
            p.Children.Add(WidgetFactory.Txt("Huan ist ein Browser: schnell, schlank und so dunkel wie ein Gaming-Zimmer " +
                                  "um drei Uhr nachts. Alles Wichtige von Opera GX ist drin – Hintergrundmusik und " +
                                  "Klick-Geräusche sind draußen geblieben.", 15, false, WidgetFactory.DimBrush));

            var bullets = new StackPanel();
            bullets.Children.Add(WidgetFactory.Txt("✓  Keine Admin-Rechte nötig", 13.5, false, WidgetFactory.Text, new Thickness(0, 0, 0, 6)));
            bullets.Children.Add(WidgetFactory.Txt("✓  Werbeblocker, RAM-Limiter, Web-Panels, Speed Dial", 13.5, false, WidgetFactory.Text, new Thickness(0, 0, 0, 6)));
            bullets.Children.Add(WidgetFactory.Txt("✓  Ein Huan ist nie alleine (wissenschaftlich belegt)", 13.5, false, WidgetFactory.Text, new Thickness(0)));
            p.Children.Add(WidgetFactory.Card(bullets, new Thickness(0, 10, 0, 0)));
            return p;
        }

        private UIElement LicensePage()
        {
            var p = Page("Lizenzvereinbarung", "Sehr wichtig. Bitte trotzdem nicht alles lesen.");

            var text = new StackPanel();
            // Local helper that adds a highlighted heading and its body text, with 12 pixels of
            // space before the next section.
            Action<string, string> section = delegate(string head, string body)
            {
                text.Children.Add(WidgetFactory.Txt(head, 13.5, true, WidgetFactory.Accent, new Thickness(0, 0, 0, 2)));
                text.Children.Add(WidgetFactory.Txt(body, 13, false, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 12)));
            };
            section("§ 1 Nutzung", "Du darfst Huan benutzen, so oft du willst. Auch nachts. Vor allem nachts.");
            section("§ 2 Rettung der Erde", "Mit der Installation trittst du offiziell der Mission „Rettung der Erde“ bei. " +
                                            "Jeder geblockte Werbebanner zählt. Ungefähr.");
            section("§ 3 Huan-Klausel", "Ein Huan ist nie alleine. Wer einen Huan alleine antrifft, ist verpflichtet, ihm " +
                                       "Gesellschaft zu leisten oder mindestens einen Tab für ihn offen zu lassen.");
            section("§ 4 Arbeitsspeicher", "Der gesparte RAM darf ausschließlich für Spiele, Memes und andere wichtige Dinge verwendet werden.");
            section("§ 5 Haftung", "Für versehentlich gerettete Planeten wird keinerlei Haftung übernommen.");
            section("§ 6 Opera GX", "Opera GX darf jetzt ein bisschen traurig sein. Das ist okay. Gefühle sind okay.");
            section("§ 7 Salvatorische Klausel", "Sollte eine Bestimmung dieser Vereinbarung lustig gemeint sein, bleibt der Rest trotzdem lustig.");
            section("§ 8 Schlussbestimmung", "Mit „Weiter“ bestätigst du, dass du heute schon etwas Gutes getan hast. Nämlich das hier.");

            // The fixed 200-pixel height keeps the footer in view; the scroll bar appears only
            // when the sections are taller than that.
            var scroll = new ScrollViewer
            {
                Content = text, Height = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 10, 0)
            };
            p.Children.Add(WidgetFactory.Card(scroll));

            // Each call creates a new checkbox but copies the checked state of the one before it,
            // so moving Back and forth keeps the acceptance.
            _accept = WidgetFactory.Check("Ich habe alles gelesen. (Gelogen, aber okay.)", _accept != null && _accept.IsChecked == true);
            _accept.Margin = new Thickness(0, 6, 0, 0);
            // Next follows the checkbox directly, and GoNext checks it once more before moving on.
            _accept.Checked += delegate { _next.IsEnabled = true; };
            _accept.Unchecked += delegate { _next.IsEnabled = false; };
            p.Children.Add(_accept);
            return p;
        }

        private UIElement OptionsPage()
        {
            var p = Page("Fast geschafft", "Wo soll Huan wohnen, und was darf er sonst noch?");

            p.Children.Add(WidgetFactory.Txt("Installationsordner", 13, true, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 6)));
            var dirRow = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            var browse = WidgetFactory.Btn("Ändern …", false, delegate { ChooseDir(); });
            browse.Padding = new Thickness(14, 8, 14, 8); browse.MinWidth = 0; browse.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right); dirRow.Children.Add(browse);
            _dirBox = new TextBox
            {
                Text = _options.InstallDir, Background = WidgetFactory.Panel, Foreground = WidgetFactory.Text, CaretBrush = WidgetFactory.Text,
                BorderBrush = WidgetFactory.Line, BorderThickness = new Thickness(1), Padding = new Thickness(8, 7, 8, 7),
                FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center
            };
            // Every edit, including text set by ChooseDir, is trimmed and copied into
            // _options.InstallDir; the path is checked only later, in StartInstall.
            _dirBox.TextChanged += delegate { _options.InstallDir = _dirBox.Text.Trim(); };
            dirRow.Children.Add(_dirBox);
            p.Children.Add(dirRow);

            var desktop = WidgetFactory.Check("Desktop-Verknüpfung anlegen", _options.DesktopShortcut);
            // The click handlers copy each checkbox state into _options, which also pre-fills
            // these boxes when the page is rebuilt after going Back.
            desktop.Click += delegate { _options.DesktopShortcut = desktop.IsChecked == true; };
            p.Children.Add(desktop);

            var browserReg = WidgetFactory.Check("Als Browser bei Windows anmelden (danach als Standard auswählbar)", _options.RegisterBrowser);
            browserReg.Click += delegate { _options.RegisterBrowser = browserReg.IsChecked == true; };
            p.Children.Add(browserReg);

            var launch = WidgetFactory.Check("Nach der Installation sofort starten", _options.LaunchAfter);
            launch.Click += delegate { _options.LaunchAfter = launch.IsChecked == true; };
            p.Children.Add(launch);

            // Checked again every time the page is built, so InstallWebView2 reflects the runtime
            // state at the last visit and is not a choice the user can change.
            bool hasWv2 = Setup.HasWebView2();
            _options.InstallWebView2 = !hasWv2;
            p.Children.Add(WidgetFactory.Txt(hasWv2 ?
                "✓  WebView2-Laufzeit gefunden – die Engine ist startklar." :
                "⚠  WebView2-Laufzeit fehlt – wird automatisch von Microsoft geladen und installiert.",
                12.5, false, hasWv2 ? WidgetFactory.Good : WidgetFactory.Warn, new Thickness(0, 6, 0, 2)));
            p.Children.Add(WidgetFactory.Txt("Platzbedarf ca. 150 MB – weniger, als dein Lieblingsspiel für ein Update braucht.", 12.5, false, WidgetFactory.Faint, new Thickness(0)));
            return p;
        }

        private UIElement ProgressPage(bool uninstall)
        {
            var p = Page(uninstall ? "Wird entfernt …" : "Die Erde wird gerettet …");
            // Die Elemente werden wiederverwendet und duerfen nur ein Mal im Baum stehen
            foreach (var e in new FrameworkElement[] { _bar, _percent, _joke, _detail })
                (e.Parent as Panel)?.Children.Remove(e);
            // The bar starts again from zero for each run, and the timer sets its value from then
            // on.
            _bar.Value = 0;
            _bar.Margin = new Thickness(0, 16, 0, 0);
            p.Children.Add(_bar);
            p.Children.Add(_percent);
            p.Children.Add(_joke);
            p.Children.Add(_detail);
            return p;
        }

        private UIElement DonePage()
        {
            var p = Page("Geschafft! 🌍", "Die Erde ist gerettet. Zumindest dein Browser-Teil davon.");
            p.Children.Add(WidgetFactory.Txt("Huan ist installiert und wartet im Startmenü" +
                                  (_options.DesktopShortcut ? " und auf deinem Desktop" : "") +
                                  " auf dich. Huan wurde informiert und freut sich riesig.", 15, false));
            // Matches GoNext, which opens the default-apps settings only when RegisterBrowser is
            // set.
            if (_options.RegisterBrowser)
                p.Children.Add(WidgetFactory.Txt("Gleich öffnen sich die Windows-Einstellungen: Dort kannst du „Huan“ als " +
                                      "Standardbrowser auswählen.", 14, false, WidgetFactory.DimBrush));

            var card = new StackPanel();
            card.Children.Add(WidgetFactory.Txt("Kleine Tipps für den Start", 13.5, true, WidgetFactory.Accent, new Thickness(0, 0, 0, 6)));
            card.Children.Add(WidgetFactory.Txt("• Lesezeichen aus Opera GX holen: Sidebar → Lesezeichen → Import-Symbol", 13, false, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 3)));
            card.Children.Add(WidgetFactory.Txt("• RAM im Griff: Sidebar → Rettungs-Zentrale", 13, false, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 3)));
            card.Children.Add(WidgetFactory.Txt("• Und denk dran: Ein Huan ist nie alleine. Gib mal „huan“ in die Adressleiste ein.", 13, false, WidgetFactory.DimBrush, new Thickness(0)));
            p.Children.Add(WidgetFactory.Card(card, new Thickness(0, 8, 0, 0)));
            return p;
        }

        private UIElement ErrorPage()
        {
            var p = Page("Ups, das hat nicht geklappt 😬", "Huan ist auch ein bisschen traurig. Aber nicht alleine.");
            // Shows only the message of the exception stored by RunWork, or a fallback text when
            // none was stored; RunWork writes the full exception to the log.
            var card = WidgetFactory.Txt(_workError?.Message ?? "Unbekannter Fehler.", 13, false, WidgetFactory.Text, new Thickness(0));
            p.Children.Add(WidgetFactory.Card(card));
            p.Children.Add(WidgetFactory.Txt("Details stehen im Protokoll: " + Setup.LogPath, 12, false, WidgetFactory.Faint));
            p.Children.Add(WidgetFactory.Txt("Tipp: Schließe den Browser (falls er läuft) und starte das Setup noch einmal.",
                13, false, WidgetFactory.DimBrush));
            return p;
        }

        private UIElement UninstallConfirmPage()
        {
            var p = Page("Wirklich deinstallieren? 🥺", "Bist du sicher? Die Erde zählt auf dich … und Huan auch.");
            p.Children.Add(WidgetFactory.Txt("Wenn du Huan entfernst, kommen die Werbebanner zurück, die Tracker feiern eine Party " +
                                  "und irgendwo schaut ein Eisbär traurig auf seine Scholle. Kein Druck.", 14.5, false, WidgetFactory.DimBrush));
            // A new unchecked box is created each time this page is shown; StartUninstall and
            // UninstallDonePage both read this field later.
            _deleteData = WidgetFactory.Check("Auch meine Daten löschen (Lesezeichen, Verlauf, Passwörter, Einstellungen)", false);
            _deleteData.Margin = new Thickness(0, 14, 0, 0);
            p.Children.Add(WidgetFactory.Card(_deleteData, new Thickness(0, 10, 0, 0)));
            p.Children.Add(WidgetFactory.Txt("Ohne Haken bleiben deine Daten erhalten – falls du es dir anders überlegst.", 12.5, false, WidgetFactory.Faint));
            return p;
        }

        private UIElement StayPage()
        {
            var p = Page("Gute Entscheidung! 🌍", "Die Erde dankt dir. Huan auch.");
            p.Children.Add(WidgetFactory.Txt("Huan bleibt, wo er ist. Die Werbebanner bleiben, wo sie hingehören: draußen.", 15, false));
            return p;
        }

        private UIElement UninstallDonePage()
        {
            var p = Page("Wurde entfernt", "Huan ist jetzt ein bisschen traurig – aber nie alleine. 💙");
            // Reads the same checkbox that StartUninstall read before the removal started, so the
            // text matches what was actually requested.
            p.Children.Add(WidgetFactory.Txt(_deleteData != null && _deleteData.IsChecked == true ?
                "Programm und Daten wurden gelöscht. Danke, dass du die Erde eine Weile mit uns gerettet hast." :
                "Das Programm ist weg, deine Daten (Lesezeichen, Verlauf …) liegen noch unter " + Setup.UserDataDir + ".",
                14.5, false, WidgetFactory.DimBrush));
            p.Children.Add(WidgetFactory.Txt("Die Tür steht immer offen. Die Flamme auch. 🔥", 14.5, false));
            return p;
        }

        // ------------------------------------------------------------- Aktionen

        private void GoBack()
        {
            // Back is visible only on License and Options, so clicks on any other step do nothing.
            if (_step == Step.License) ShowStep(Step.Welcome);
            else if (_step == Step.Options) ShowStep(Step.License);
        }

        private void GoNext()
        {
            switch (_step)
            {
                case Step.Welcome: ShowStep(Step.License); break;
                case Step.License:
                    // Checks the acceptance again, so an enabled Next button alone cannot skip the
                    // license.
                    if (_accept != null && _accept.IsChecked == true) ShowStep(Step.Options);
                    break;
                case Step.Options: StartInstall(); break;
                case Step.Done:
                    // Both actions run before Close. Launch receives the full path that
                    // StartInstall stored in InstallDir, along with an empty argument string.
                    if (_options.RegisterBrowser) Setup.OpenDefaultAppsSettings();
                    if (_options.LaunchAfter) Setup.Launch(_options.InstallDir, "");
                    Close();
                    break;
                // On the confirmation page Next is the stay button, so it leads to the Stay page
                // and removes nothing.
                case Step.UninstallConfirm: ShowStep(Step.Stay); break;
                case Step.UninstallDone: Close(); break;
                // Error and Stay both show a close label on Next, which simply closes the window.
                default: Close(); break;
            }
        }

        /// <summary>
        /// Asks before closing on the install wizard pages, ignores clicks while work runs (the
        /// button is also disabled then), and closes directly on every other page.
        /// </summary>
        private void CloseClicked()
        {
            switch (_step)
            {
                case Step.Installing: case Step.Uninstalling: break;
                case Step.Welcome: case Step.License: case Step.Options: AskCancel(); break;
                default: Close(); break;
            }
        }

        private void AskCancel()
        {
            switch (_step)
            {
                // The Cancel button reads as the confirmation on this page, so it starts the
                // removal instead of closing the window.
                case Step.UninstallConfirm: StartUninstall(); break;
                case Step.Installing: case Step.Uninstalling: break;
                case Step.Welcome: case Step.License: case Step.Options:
                    // Only an explicit Yes closes the window; No leaves the wizard on its current
                    // page.
                    if (MessageBox.Show(this, "Wirklich abbrechen? Die Erde wartet noch auf ihre Rettung.",
                        "Huan – Setup", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        Close();
                    break;
                case Step.UninstallDone: Close(); break;
                default: Close(); break;
            }
        }

        private void SelfDelete()
        {
            // Closing runs this handler, and the flag makes sure the deletion is scheduled at most
            // once.
            if (_selfDeleteScheduled) return;
            _selfDeleteScheduled = true;
            Setup.ScheduleSelfDelete(_selfPath, _uninstallDir);
        }

        private void ChooseDir()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Wohin soll Huan? (Ein Unterordner wird angelegt.)",
                ShowNewFolderButton = true
            })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string dir = dlg.SelectedPath;
                // Appends a Huan subfolder unless the chosen path already ends with that name,
                // ignoring case and trailing backslashes. Example: D:\Apps becomes D:\Apps\Huan,
                // while D:\huan\ is kept as it is.
                if (!dir.TrimEnd('\\').EndsWith("Huan", StringComparison.OrdinalIgnoreCase))
                    dir = Path.Combine(dir, "Huan");
                // Setting the text fires TextChanged, which copies the path into
                // _options.InstallDir.
                if (_dirBox != null) _dirBox.Text = dir;
            }
        }

        /// <summary>
        /// Checks the target folder, warns about a running browser, then switches to the progress
        /// page and starts Setup.Install on a worker thread.
        /// </summary>
        private void StartInstall()
        {
            if (_payload == null) return;

            string dir = _options.InstallDir;
            try
            {
                // GetFullPath turns relative input into an absolute path. An invalid path, or a
                // folder that cannot be created, ends here and leaves the user on the Options
                // page.
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);
                _options.InstallDir = dir;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "In diesen Ordner kann nicht installiert werden:\n" + ex.Message,
                    "Huan – Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The returned objects are only counted and then disposed. The dialog announces that
            // the browser will be closed during the update, and choosing Cancel keeps the user on
            // the Options page.
            var running = Setup.RunningEmber(dir);
            if (running.Count > 0)
            {
                foreach (var p in running) p.Dispose();
                if (MessageBox.Show(this, "Der Browser läuft gerade und wird für das Update kurz geschlossen.\n" +
                    "Deine Tabs bleiben erhalten.", "Huan – Setup", MessageBoxButton.OKCancel, MessageBoxImage.Information)
                    != MessageBoxResult.OK) return;
            }

            // Resets the joke list and the 7-second minimum, since a removal in the same process
            // would have changed them.
            _jokes = Jokes.Install; _minSeconds = 7;
            ShowStep(Step.Installing);
            // The worker delegate captures these locals; opt is the same options object, which no
            // page can edit once the progress page is up.
            var payload = _payload; var opt = _options;
            RunWork(delegate { Setup.Install(payload, opt, Report); }, Step.Done);
        }

        private void StartUninstall()
        {
            _jokes = Jokes.Uninstall; _minSeconds = 4;
            // The checkbox is read here on the UI thread, because WPF controls must not be touched
            // from the worker thread.
            bool deleteData = _deleteData != null && _deleteData.IsChecked == true;
            string dir = _uninstallDir;
            ShowStep(Step.Uninstalling);
            RunWork(delegate { Setup.Uninstall(dir, deleteData, Report); }, Step.UninstallDone);
        }

        /// <summary>
        /// Setup.Install and Setup.Uninstall call this from a pool thread. BeginInvoke queues the
        /// update on the UI thread without waiting, and the timer picks up _real on its next tick.
        /// </summary>
        private void Report(double value, string detail)
        {
            Dispatcher.BeginInvoke(new Action(delegate { _real = value; _detail.Text = detail; }));
        }

        private void RunWork(Action work, Step next)
        {
            // Stores the follow-up step and clears the previous run's progress, error and joke
            // state before starting the timer, so the first tick already sees clean values.
            _afterWork = next;
            _real = 0; _workDone = false; _workError = null;
            _started = DateTime.Now; _lastJoke = DateTime.MinValue; _jokeIndex = 0;
            _ticker.Start();

            Task.Run(delegate()
            {
                // Any exception is logged and kept in _workError instead of escaping the task, so
                // the timer can show the error page.
                try { work(); }
                catch (Exception ex)
                {
                    Setup.Log("FEHLER: " + ex);
                    _workError = ex;
                }
                finally
                {
                    // Posted through the dispatcher after any Report calls already queued at the
                    // same priority, so the last detail text is applied before the timer sees
                    // completion.
                    Dispatcher.BeginInvoke(new Action(delegate { _workDone = true; }));
                }
            });
        }

        /// <summary>
        /// Follow-up step for a successful run, set by RunWork: Done after an install and
        /// UninstallDone after a removal.
        /// </summary>
        private Step _afterWork;

        private void Ticker_Tick(object sender, EventArgs e)
        {
            double elapsed = (DateTime.Now - _started).TotalSeconds;
            // The bar shows the smaller of the real progress and a time ramp that reaches 1 after
            // _minSeconds. Example: 3.5 s into an install with _real at 0.9 gives min(0.9, 3.5 / 7
            // = 0.5) = 0.5. Once the work is done the real side counts as 1, so the bar follows
            // only the ramp.
            double shown = Math.Min(_workDone ? 1.0 : _real, elapsed / _minSeconds);
            _bar.Value = shown;
            int pct = (int)Math.Round(shown * 100);
            _percent.Text = _step == Step.Uninstalling ? pct + " %" : "Erde gerettet: " + pct + " %";

            // _lastJoke starts at DateTime.MinValue, so the first tick shows a line at once. After
            // that a new line appears roughly every 1.4 s, cycling through the array by modulo.
            if ((DateTime.Now - _lastJoke).TotalSeconds >= 1.4)
            {
                _lastJoke = DateTime.Now;
                _joke.Text = _jokes[_jokeIndex % _jokes.Length];
                _jokeIndex++;
            }

            // A failure skips the minimum display time and goes straight to the error page once
            // the worker has finished.
            if (_workError != null && _workDone)
            {
                _ticker.Stop();
                ShowStep(Step.Error);
                return;
            }
            // The 0.999 threshold allows for rounding in elapsed / _minSeconds; with 7 s the
            // switch happens on the first tick after about 6.99 s.
            if (_workDone && shown >= 0.999)
            {
                _ticker.Stop();
                ShowStep(_afterWork);
            }
        }
    }
}
