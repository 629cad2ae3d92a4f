/*
 * Shows a fixed-size dialog that compares the setup's version with the installed one, lists the
 * release changes and, on request, runs the install on a worker thread. The constructor gets its
 * options from Setup.UpdateOptions for the installed folder, so the update asks the user nothing.
 * StartUpdate sets _running, hides both buttons and hands Setup.Install a progress callback.
 * Report and the end of the worker both post back to the UI thread through the dispatcher. Finish
 * clears _running, adds a launch-or-close button and rewrites the page with the result, while the
 * Closing handler refuses to close as long as _running is set.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EmberSetup
{
    /// <summary>
    /// The short window of an update: what comes, then the install into the existing folder.
    /// </summary>
    public sealed class UpdateWindow : Window
    {
        private readonly Payload _payload;
        private readonly InstallOptions _options;
        /// <summary>
        /// The scrolling content area. ShowPage clears and refills it, so anything added after a
        /// ShowPage call stays only until the next call.
        /// </summary>
        private readonly StackPanel _page = new StackPanel { Margin = new Thickness(40, 32, 40, 0) };
        /// <summary>
        /// The bar and the detail text are created once but added to the page only when the update
        /// starts. Report writes into both.
        /// </summary>
        private readonly WidgetFactory.Bar _bar = new WidgetFactory.Bar { Margin = new Thickness(0, 16, 0, 12) };
        private readonly TextBlock _detail = WidgetFactory.Txt("", 12, false, WidgetFactory.Faint, new Thickness(0));
        private readonly Button _start, _later;
        /// <summary>
        /// True from StartUpdate until Finish. It is read only on the UI thread, by the Closing
        /// handler.
        /// </summary>
        private bool _running;

        public UpdateWindow(Payload payload, string installedDir)
        {
            _payload = payload;
            // The options come from the existing installation rather than from user input.
            _options = Setup.UpdateOptions(installedDir);

            Title = "Huan – Update";
            Width = 620; Height = 460;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = WidgetFactory.Background;
            Foreground = WidgetFactory.Text;
            FontFamily = WidgetFactory.Font;
            UseLayoutRounding = true;
            var logo = WidgetFactory.Logo();
            if (logo != null) Icon = logo;
            WidgetFactory.RoundWindow(this);

            // The start button stays in the button row after it is hidden, because Finish uses its
            // parent to place the final button.
            _start = WidgetFactory.Btn("Jetzt aktualisieren 🔥", true, delegate { StartUpdate(); });
            _later = WidgetFactory.Btn("Später", false, delegate { Close(); });
            _later.Margin = new Thickness(0, 0, 10, 0);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(40, 12, 40, 28)
            };
            // _later is added first so that, in the right-aligned row, it sits to the left of the
            // primary button.
            buttons.Children.Add(_later);
            buttons.Children.Add(_start);
            var root = new DockPanel();
            // The dock is set before the panel is added, and the ScrollViewer, as the last child,
            // fills the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = new Border { BorderBrush = WidgetFactory.Line, BorderThickness = new Thickness(1), Child = root };

            // While the update runs, every close is refused, so the files are never left half replaced.
            Closing += delegate(object sender, CancelEventArgs e) { if (_running) e.Cancel = true; };

            // Without a known installed version, "?" is shown and compared. PayloadTests show that
            // an unparsable version counts as 0.0. For example, setup 1.16.0 against installed
            // 1.15.0 compares greater than zero and gets the update title, and an equal version
            // gets the reinstall title.
            string installed = Setup.InstalledVersion() ?? "?";
            bool newer = Setup.CompareVersions(Setup.Version, installed) > 0;
            ShowPage(newer ? "Ein Update ist da 🔥" : "Huan neu installieren",
                newer ? "Installiert ist Version " + installed + ", jetzt kommt Version " + Setup.Version + "." :
                        "Version " + Setup.Version + " wird erneut installiert (installiert ist Version " + installed + ").");
            // The changes card is added after ShowPage because ShowPage clears the page.
            if (Setup.Changes.Count > 0)
            {
                var list = new StackPanel();
                list.Children.Add(WidgetFactory.Txt("Was ist neu", 13.5, true, WidgetFactory.Accent, new Thickness(0, 0, 0, 6)));
                foreach (string change in Setup.Changes)
                    list.Children.Add(WidgetFactory.Txt("• " + change, 13, false, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 3)));
                _page.Children.Add(WidgetFactory.Card(list));
            }
        }

        private void ShowPage(string title, string subtitle)
        {
            // Clearing first makes each call replace the whole page, including the changes card or
            // the bar.
            _page.Children.Clear();
            _page.Children.Add(WidgetFactory.Txt(title, 26, true, WidgetFactory.Text, new Thickness(0, 0, 0, 6)));
            _page.Children.Add(WidgetFactory.Txt(subtitle, 14, false, WidgetFactory.DimBrush, new Thickness(0, 0, 0, 18)));
        }

        private void StartUpdate()
        {
            // This is set before the worker starts, so a close attempt at any point of the install
            // is refused.
            _running = true;
            // Hidden keeps the buttons' space in the row. Finish later collapses _start so that
            // the new button takes its place.
            _start.Visibility = Visibility.Hidden;
            _later.Visibility = Visibility.Hidden;
            ShowPage("Huan wird aktualisiert …", "Deine Daten und Einstellungen bleiben, wo sie sind.");
            _page.Children.Add(_bar);
            _page.Children.Add(_detail);

            // Copied into locals so the worker thread uses fixed references instead of window fields.
            var payload = _payload; var opt = _options;
            // Install runs off the UI thread so the window keeps drawing. An exception is logged
            // and handed to Finish instead of escaping the task.
            Task.Run(delegate()
            {
                Exception error = null;
                try { Setup.Install(payload, opt, Report); }
                catch (Exception ex)
                {
                    Setup.Log("FEHLER (Update): " + ex);
                    error = ex;
                }
                // Finish runs on the UI thread whether Install threw or not. It is queued after
                // any Report updates already posted at the same priority.
                Dispatcher.BeginInvoke(new Action(delegate { Finish(error); }));
            });
        }

        /// <summary>
        /// Setup.Install calls this with a fraction that fits the bar's 0 to 1 range and a line of
        /// detail text.
        /// </summary>
        private void Report(double value, string detail)
        {
            // Report is called from the worker thread, so the bar and the text are set through the dispatcher.
            Dispatcher.BeginInvoke(new Action(delegate { _bar.Value = value; _detail.Text = detail; }));
        }

        private void Finish(Exception error)
        {
            _running = false;
            // The button launches Huan only when the install succeeded and the options ask for a
            // launch. In every other case it only closes the window.
            var done = WidgetFactory.Btn(error == null && _options.LaunchAfter ? "Huan starten 🌍" : "Schließen", true, delegate
            {
                if (error == null && _options.LaunchAfter) Setup.Launch(_options.InstallDir);
                Close();
            });
            // Collapsing _start hands its space to the new button. _later stays hidden.
            _start.Visibility = Visibility.Collapsed;
            ((Panel)_start.Parent).Children.Add(done);
            if (error == null)
            {
                ShowPage("Aktualisiert! 🌍", "Huan ist jetzt auf Version " + Setup.Version + ". Huan freut sich.");
                return;
            }
            ShowPage("Ups, das Update hat nicht geklappt 😬", "Huan ist auch ein bisschen traurig. Aber nicht alleine.");
            // Only the message is shown here. The full exception went to the log in StartUpdate.
            _page.Children.Add(WidgetFactory.Card(WidgetFactory.Txt(error.Message, 13, false, WidgetFactory.Text, new Thickness(0))));
            _page.Children.Add(WidgetFactory.Txt("Details stehen im Protokoll: " + Setup.LogPath, 12, false, WidgetFactory.Faint,
                new Thickness(0, 12, 0, 0)));
        }
    }
}
