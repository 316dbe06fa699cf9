/*
 * Gives the install engine a window: the form passes itself to InstallEngine as its
 * IUserInteraction, so the engine's Log, Progress, AskYesNo, Error and BrowseForFile calls arrive
 * here and run on the UI thread through OnUi. When the window is first shown, RefreshState gets an
 * InstallState from the engine, fills the summary, chooses which groups are visible and sets the
 * version choice. ShowButtons then builds the button labels from the chosen release and the
 * installed version. Each action button runs RunInstall, which checks the folder, sets _busy, runs
 * the engine on a worker thread, refreshes the state and clears _busy.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace P5RAccessInstaller;

/// <summary>The window version of the installer: shows what is on the computer, lets the person choose the version and the way to install, and runs the engine.</summary>
public class MainForm : Form, IUserInteraction
{
    /// <summary>
    /// Built with this form as its user-interaction sink, so engine messages and questions come
    /// back through the methods at the end of this class.
    /// </summary>
    private readonly InstallEngine _engine;
    /// <summary>
    /// True from the start of an install until the refresh after it has finished; it blocks a
    /// second run, keeps the buttons disabled and stops the window from closing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once set, by editing the box or by Browse, neither a mode change nor a refresh replaces the
    /// folder with the default again.
    /// </summary>
    private bool _folderTyped;
    /// <summary>
    /// Once the person changes the Stable/Testing choice, RefreshState keeps that choice instead of
    /// matching the installed version.
    /// </summary>
    private bool _versionTouched;
    /// <summary>
    /// True while RefreshState sets the radio buttons itself, so the CheckedChanged handler does
    /// not mistake those changes for the person's choice.
    /// </summary>
    private bool _settingVersion;
    /// <summary>
    /// All fields are null until the first refresh, so Chosen is null and ShowButtons leaves every
    /// action disabled.
    /// </summary>
    private InstallState _state = new InstallState(null, null, null, null, null, null);

    /// <summary>
    /// Rows from top to bottom: summary, version group, install-way group, buttons, log (the only
    /// row that stretches) and the latest-message label.
    /// </summary>
    private readonly TableLayoutPanel _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
    private readonly Label _summary = new Label { AutoSize = true, AccessibleName = "Status summary" };
    private readonly GroupBox _versionBox = new GroupBox { Text = "Which version", AccessibleName = "Which version", AutoSize = true, Dock = DockStyle.Top, Visible = false };
    /// <summary>
    /// This is the only version button with a handler; both buttons share a panel, so choosing
    /// Testing unchecks this one and still fires it.
    /// </summary>
    private readonly RadioButton _stable = new RadioButton { AutoSize = true, Checked = true };
    private readonly RadioButton _testing = new RadioButton { AutoSize = true };
    private readonly GroupBox _wayBox = new GroupBox { Text = "How to install", AccessibleName = "How to install", AutoSize = true, Dock = DockStyle.Top };
    private readonly RadioButton _with = new RadioButton { Text = "With Reloaded II (recommended if you want to use more mods with the game)", AutoSize = true, Checked = true };
    private readonly RadioButton _without = new RadioButton { Text = "Without Reloaded II (it is kept hidden inside the mod's folder in the game's folder)", AutoSize = true };
    private readonly Label _folderLabel = new Label { Text = "Folder for Reloaded II:", AutoSize = true };
    private readonly TextBox _folder = new TextBox { AccessibleName = "Folder for Reloaded II", Width = 520 };
    private readonly Button _browse = new Button { Text = "Browse...", AccessibleName = "Browse for the folder", AutoSize = true };
    private readonly Button _install = new Button { Text = "Install", AccessibleName = "Install", AutoSize = true, Enabled = false };
    private readonly Button _update = new Button { Text = "Update", AccessibleName = "Update", AutoSize = true, Visible = false };
    private readonly Button _reinstall = new Button { Text = "Reinstall", AccessibleName = "Reinstall", AutoSize = true, Visible = false };
    private readonly ListBox _log = new ListBox { AccessibleName = "Progress log", Dock = DockStyle.Fill, HorizontalScrollbar = true };
    /// <summary>
    /// Repeats the latest log line and is the source of the screen-reader notification in Announce.
    /// </summary>
    private readonly Label _live = new Label { AutoSize = true, AccessibleRole = AccessibleRole.StatusBar, AccessibleName = "Latest message", Dock = DockStyle.Fill };

    private string _lastWhat = "";
    /// <summary>
    /// Starting at -100 means the first report of any step is always logged, because 0 is not below
    /// -80.
    /// </summary>
    private int _lastPct = -100;

    public MainForm(Options opt)
    {
        _engine = new InstallEngine(this, opt);
        Text = "Unseen Desire Installer" + (opt.Test ? " (test)" : "");
        Width = 820;
        Height = 600;
        StartPosition = FormStartPosition.CenterScreen;

        var way = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
        way.Controls.Add(_with);
        way.Controls.Add(_without);
        var folderRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        folderRow.Controls.Add(_folderLabel);
        folderRow.Controls.Add(_folder);
        folderRow.Controls.Add(_browse);
        way.Controls.Add(folderRow);
        // Each TabIndex is counted inside its own container, so several controls can share the
        // same number.
        _with.TabIndex = 0;
        _without.TabIndex = 1;
        folderRow.TabIndex = 2;
        _folder.TabIndex = 0;
        _browse.TabIndex = 1;
        _wayBox.Controls.Add(way);

        var versions = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
        versions.Controls.Add(_stable);
        versions.Controls.Add(_testing);
        _stable.TabIndex = 0;
        _testing.TabIndex = 1;
        _versionBox.Controls.Add(versions);

        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(_summary, 0, 0);
        _root.Controls.Add(_versionBox, 0, 1);
        _root.Controls.Add(_wayBox, 0, 2);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        buttons.Controls.Add(_install);
        buttons.Controls.Add(_update);
        buttons.Controls.Add(_reinstall);
        _install.TabIndex = 0;
        _update.TabIndex = 1;
        _reinstall.TabIndex = 2;
        _root.Controls.Add(buttons, 0, 3);
        _root.Controls.Add(_log, 0, 4);
        _root.Controls.Add(_live, 0, 5);
        _summary.TabIndex = 0;
        _versionBox.TabIndex = 1;
        _wayBox.TabIndex = 2;
        buttons.TabIndex = 3;
        _log.TabIndex = 4;
        _live.TabIndex = 5;
        Controls.Add(_root);

        // DefaultFolder depends on Mode, so switching the way to install updates the suggested
        // folder. Both options share a panel, so choosing either one fires this handler.
        _with.CheckedChanged += (_, _) =>
        {
            if (!_folderTyped)
                _folder.Text = InstallEngine.DefaultFolder(Mode, _state.GameExe);
        };
        _folder.TextChanged += (_, _) =>
        {
            // Only edits made while the box has focus count as typed, so text written by code
            // while the box is unfocused does not stop later defaults.
            if (_folder.Focused)
                _folderTyped = true;
        };
        _stable.CheckedChanged += (_, _) =>
        {
            if (!_settingVersion)
            {
                _versionTouched = true;
                ShowButtons();
            }
        };
        _browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder for Reloaded II",
                SelectedPath = _folder.Text,
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _folder.Text = dialog.SelectedPath;
                // Set here because the box does not have focus while the dialog writes to it, so
                // the TextChanged handler would not record the change.
                _folderTyped = true;
                Log("Folder for Reloaded II: " + dialog.SelectedPath);
            }
        };
        // RunInstall checks _busy itself, so a click during a run only logs a message.
        _install.Click += async (_, _) => await RunInstall(InstallKind.Install);
        _update.Click += async (_, _) => await RunInstall(InstallKind.Update);
        _reinstall.Click += async (_, _) => await RunInstall(InstallKind.Reinstall);
        FormClosing += (_, e) =>
        {
            if (!_busy)
                return;
            // Cancelling the close keeps the window open until RunInstall clears _busy.
            e.Cancel = true;
            MessageBox.Show(this, "An installation is in progress. Closing now would leave the mod half-installed. Please wait for it to finish.",
                "Installation in progress", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        Shown += async (_, _) =>
        {
            try
            {
                // A failed first check is only logged; the form stays open with the empty state
                // and disabled buttons.
                await RefreshState();
            }
            catch (Exception ex)
            {
                Log("Could not check your computer: " + ex.Message);
            }
            // The await can resume after the window has been closed, and focusing a control then
            // would fail.
            if (IsDisposed || !IsHandleCreated)
                return;
            // Focus goes to the selected version if that choice is shown, otherwise to the first
            // usable action button.
            if (_versionBox.Visible)
                (_testing.Checked ? _testing : _stable).Focus();
            else if (_install.Visible && _install.Enabled)
                _install.Focus();
            else if (_update.Visible && _update.Enabled)
                _update.Focus();
        };
    }

    private InstallMode Mode => _without.Checked ? InstallMode.WithoutReloaded : InstallMode.WithReloaded;

    /// <summary>
    /// Testing is used only when it is selected and a testing release exists; otherwise Latest is
    /// used, which is null when the mod's files could not be reached.
    /// </summary>
    private Manifest? Chosen => _testing.Checked && _state.Testing != null ? _state.Testing : _state.Latest;

    private async Task RefreshState()
    {
        Log("Checking your computer...");
        _state = await _engine.RefreshAsync(CancellationToken.None);
        if (IsDisposed || !IsHandleCreated)
            return;

        string reloaded = _state.Reloaded?.RootDir ?? "not on this PC";
        string newest = _state.Testing != null
            ? $"Stable: {_state.Latest.Version}.   Testing: {_state.Testing.Version}."
            : "Newest: " + (_state.Latest?.Version ?? "unknown") + ".";
        _summary.Text = $"Game: {_state.GameExe ?? "not found"}.   Reloaded II: {reloaded}.   Installed: {_state.InstalledVersion ?? "nothing yet"}.   {newest}";
        _summary.AccessibleName = "Status summary: " + _summary.Text;
        // The way to install is offered only when no Reloaded II was found; when one exists, the
        // mod is added to it.
        _wayBox.Visible = _state.Reloaded == null;
        if (!_folderTyped)
            _folder.Text = InstallEngine.DefaultFolder(Mode, _state.GameExe);

        _versionBox.Visible = _state.Testing != null;
        _settingVersion = true;
        if (_state.Testing != null)
        {
            _stable.Text = _stable.AccessibleName = "Stable " + _state.Latest.Version + " (recommended: it has been played the longest)";
            _testing.Text = _testing.AccessibleName = "Testing " + _state.Testing.Version + " (the newest fixes and features, and it may have new bugs; you can come back to Stable here)";
        }
        // An installed version newer than Stable means the person is on Testing. For example,
        // installed "v1.3.0-beta" parses to 1.3.0, Stable "1.2" parses to 1.2.0, so Testing is
        // preselected. With nothing installed, "0" parses to 0.0, which is never newer.
        bool onTesting = _state.Testing != null
            && Manifest.ParseVersion(_state.InstalledVersion ?? "0") > Manifest.ParseVersion(_state.Latest.Version);
        // Without a testing release only Stable exists, so it is forced even if the person chose
        // Testing earlier.
        if (_state.Testing == null)
        {
            _stable.Checked = true;
        }
        else if (!_versionTouched)
        {
            _testing.Checked = onTesting;
            _stable.Checked = !onTesting;
        }
        _settingVersion = false;
        ShowButtons();

        Log(_summary.Text);
        if (_state.Reloaded != null)
            Log("Reloaded II is already on this PC (" + _state.Reloaded.RootDir + "): the mod is added to it.");
        // Reported through Error, so it is logged and also shown in a message box.
        if (_state.Problem != null)
            Error("The mod's files cannot be reached", _state.Problem);
    }

    private void ShowButtons()
    {
        Manifest? chosen = Chosen;
        bool installed = _state.InstalledVersion != null;
        // Install appears only when nothing is installed; Update and Reinstall appear only when
        // something is.
        _install.Visible = !installed;
        _update.Visible = _reinstall.Visible = installed;
        _install.Enabled = _update.Enabled = _reinstall.Enabled = !_busy && chosen != null;

        _install.Text = chosen == null
            ? "Install (the mod's files cannot be reached)"
            : "Install Unseen Desire " + chosen.Version;
        // The installed version is compared with the chosen one. For example, installed 1.3.0 and
        // chosen Stable 1.2.0 gives "Go back to 1.2.0"; equal versions give the check-only label.
        Version have = Manifest.ParseVersion(_state.InstalledVersion ?? "0");
        _update.Text = chosen == null
            ? "Update (the mod's files cannot be reached)"
            : have < Manifest.ParseVersion(chosen.Version)
                ? "Update to " + chosen.Version
                : have > Manifest.ParseVersion(chosen.Version)
                    ? "Go back to " + chosen.Version
                    : "Check for updates (you have " + chosen.Version + ": only damaged or missing files are fetched)";
        _reinstall.Text = chosen == null
            ? "Reinstall (the mod's files cannot be reached)"
            : "Reinstall " + chosen.Version + " (every file downloaded again, the game data extracted again)";
        // Screen readers read the full label, including the version, because each accessible name
        // is set to the button text.
        foreach (Button b in new[] { _install, _update, _reinstall })
            b.AccessibleName = b.Text;
    }

    private async Task RunInstall(InstallKind kind)
    {
        if (_busy)
        {
            Log("An installation is already running, please wait.");
            return;
        }
        string folder = _folder.Text.Trim();
        // The folder is checked only when no Reloaded II was found; the game's own directory is
        // passed along, or null when the game was not found.
        if (_state.Reloaded == null)
        {
            string? problem = InstallEngine.FolderProblem(folder, _state.GameExe == null ? null : Path.GetDirectoryName(_state.GameExe));
            if (problem != null)
            {
                Error("Choose another folder", problem);
                return;
            }
        }

        // Set before the first await, so any click or close attempt during the run sees it.
        _busy = true;
        _install.Enabled = _update.Enabled = _reinstall.Enabled = false;
        try
        {
            InstallMode mode = Mode;
            Manifest? chosen = Chosen;
            // Marks an Update to a version older than the installed one; it only changes the
            // closing message.
            bool back = kind == InstallKind.Update && chosen != null
                && Manifest.ParseVersion(_state.InstalledVersion ?? "0") > Manifest.ParseVersion(chosen.Version);
            // The engine runs on a worker thread so the UI thread stays free for the Invoke calls
            // its callbacks make through OnUi.
            bool ok = await Task.Run(() => _engine.InstallAsync(_state, mode, folder, CancellationToken.None, kind, chosen));
            string done = back ? "You are back on " + chosen!.Version + "."
                : kind == InstallKind.Update ? "Update complete."
                : kind == InstallKind.Reinstall ? "Reinstall complete."
                : "Installation complete.";
            // A false result shows no box here; the person only has what the engine reported while
            // it ran.
            if (ok)
            {
                MessageBox.Show(this, done + " Open \"Persona 5 Royal - Unseen Desire\" on your Desktop to play. Run this installer again to update or to change the version.",
                    "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            try
            {
                // The refresh runs even when the install throws, so the summary and buttons show
                // what is now on disk.
                await RefreshState();
            }
            finally
            {
                // The inner finally clears _busy even if the refresh throws, so the buttons and
                // closing are never left locked.
                _busy = false;
                // This depends on Latest, not on Chosen, and it replaces the enabled state that
                // ShowButtons set during the refresh.
                _install.Enabled = _update.Enabled = _reinstall.Enabled = _state.Latest != null;
            }
        }
    }

    /// <summary>
    /// Does nothing once the window is gone. From another thread it waits, through Invoke, until
    /// the action has run on the UI thread.
    /// </summary>
    private void OnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
            return;
        if (InvokeRequired)
        {
            Invoke(action);
            return;
        }
        action();
    }

    /// <summary>
    /// Returns default when the window is gone: false for AskYesNo, which counts as No, and null
    /// for BrowseForFile.
    /// </summary>
    private T? OnUi<T>(Func<T> func)
    {
        if (IsDisposed || !IsHandleCreated)
            return default;
        if (!InvokeRequired)
            return func();
        return (T)Invoke(func);
    }

    public void Log(string line)
    {
        OnUi(() =>
        {
            _log.Items.Add(line);
            // Scrolls to the newest line, and selects it only when the log is not focused, so a
            // person reading the list with the keyboard is not moved.
            _log.TopIndex = _log.Items.Count - 1;
            if (!_log.Focused)
                _log.SelectedIndex = _log.Items.Count - 1;
            _live.Text = line;
            _live.AccessibleName = "Latest message: " + line;
            // Mono's Windows Forms has no UI Automation: there the notification is left out.
            try { Announce(line); } catch (TypeLoadException) { }
        });
    }

    private void Announce(string line)
    {
        // Screen readers speak each logged line as it arrives, even if focus is elsewhere.
        _live.AccessibilityObject.RaiseAutomationNotification(
            AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.All, line);
    }

    /// <summary>
    /// Logs a step only every 20 points, plus 100. For example, with one step: 0 is logged, 5 is
    /// skipped, 20 is logged, 39 is skipped, 40 is logged, and 100 is always logged. A new step
    /// name starts the count again.
    /// </summary>
    public void Progress(string what, int percent)
    {
        if (what != _lastWhat)
        {
            _lastWhat = what;
            _lastPct = -100;
        }
        if (percent < _lastPct + 20 && percent != 100)
            return;
        _lastPct = percent;
        Log($"{what}: {percent}%");
    }

    public bool AskYesNo(string title, string question)
    {
        return OnUi(() =>
        {
            // Line breaks are flattened so that each log entry stays on one line.
            Log(question.Replace("\n", " "));
            return MessageBox.Show(this, question, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        });
    }

    public void Error(string title, string message)
    {
        OnUi(() =>
        {
            // The title and message are logged before the box appears, so they stay in the log
            // after the box is closed.
            Log("Problem: " + title);
            Log(message);
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        });
    }

    public string? BrowseForFile(string title, string filter)
    {
        return OnUi(() =>
        {
            using var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                CheckFileExists = true,
            };
            // Returns null when the dialog is cancelled.
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        });
    }
}
