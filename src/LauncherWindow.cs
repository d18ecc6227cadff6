/*
 * A fixed-size WinForms window collects a nickname and memory size and passes them, with a
 * Minecraft folder from saved settings, to LauncherCore.Run on a worker thread. Each of the three
 * buttons picks a mode through a bool? argument. Progress text comes back through
 * Progress<string>, created on the UI thread, so it reaches the status label safely. A timer polls
 * the core for the server's player count, and a flag stops polls from overlapping.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class LauncherWindow : Form
{
    readonly LauncherCore core = new LauncherCore();
    readonly TextBox nick = new TextBox();
    readonly string minecraft;
    readonly NumericUpDown memory = new NumericUpDown();
    readonly Label status = new Label();
    readonly Label players = new Label();
    /// <summary>
    /// This is the Windows Forms timer, so Tick runs on the UI thread and checkingPlayers needs no
    /// locking.
    /// </summary>
    readonly Timer poll = new Timer { Interval = 15000 };
    /// <summary>
    /// Stays true while RefreshPlayers awaits, so a tick that arrives during a slow check is
    /// skipped rather than queued.
    /// </summary>
    bool checkingPlayers;
    readonly Button play = new Button();
    readonly Button solo = new Button();
    readonly Button sync = new Button();

    internal LauncherWindow()
    {
        Text = "ZMine";
        Font = new Font("Segoe UI", 10f);
        ForeColor = Color.FromArgb(231, 238, 247);
        BackColor = Color.FromArgb(22, 28, 42);
        ClientSize = new Size(554, 309);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var brand = new Label
        {
            Text = "ZMine",
            Font = new Font("Segoe UI Semibold", 26f),
            ForeColor = Color.FromArgb(123, 228, 191),
            AutoSize = true,
            Location = new Point(22, 16)
        };
        Controls.Add(brand);
        AddLabel("ZHiGriefSrv · Minecraft 1.20.1 / Forge 47.4.16", 26, 67, 500);
        players.SetBounds(26, 94, 502, 24);
        players.Text = "Проверяю сервер…";
        Controls.Add(players);
        AddLabel("Игровой ник", 26, 131, 160);
        AddLabel("Память (ГБ)", 349, 131, 125);
        nick.SetBounds(26, 155, 275, 27);
        memory.SetBounds(350, 155, 100, 27);
        // Minimum and Maximum are set before Value is assigned from settings, so the clamp below
        // matches this 4–16 range.
        memory.Minimum = 4m;
        memory.Maximum = 16m;
        Controls.AddRange(new Control[] { nick, memory });

        // The argument passes true, false or null to LauncherCore.Run, which decides what each
        // mode does.
        Configure(play, "На сервер", 26, 202, 166, async delegate { await Run(true); }, true);
        Configure(solo, "В меню игры", 200, 202, 164, async delegate { await Run(false); }, false);
        Configure(sync, "Обновить", 372, 202, 156, async delegate { await Run(null); }, false);

        status.SetBounds(26, 250, 502, 25);
        status.Text = "Minecraft и Forge устанавливаются автоматически";
        Controls.Add(status);
        AddLabel("Независимый проект, без связи с Mojang или Microsoft.", 26, 282, 502);
        LocalSettings saved = LauncherCore.LoadSettings();
        nick.Text = saved.Nick;
        minecraft = saved.Minecraft ?? LauncherCore.DefaultMinecraft;
        // NumericUpDown throws on out-of-range values, so the saved value is clamped first: 32
        // becomes 16 and 0 becomes 4.
        memory.Value = Math.Max(4, Math.Min(16, saved.MemoryGiB));
        AcceptButton = play;
        // Polling starts only once the window is visible, and the first check runs at once instead
        // of after 15 seconds.
        Shown += async delegate
        {
            poll.Start();
            await RefreshPlayers();
        };
        poll.Tick += async delegate { await RefreshPlayers(); };
        // Disposing the timer on close stops further ticks from reaching the closed window.
        FormClosed += delegate { poll.Dispose(); };
    }

    void AddLabel(string text, int x, int y, int width)
    {
        Label label = new Label { Text = text, ForeColor = Color.FromArgb(179, 194, 211) };
        label.SetBounds(x, y, width, 23);
        Controls.Add(label);
    }

    void Configure(Button button, string title, int x, int y, int width, EventHandler action, bool primary)
    {
        button.Text = title;
        button.SetBounds(x, y, width, 38);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.UseVisualStyleBackColor = false;
        button.BackColor = primary ? Color.FromArgb(123, 228, 191) : Color.FromArgb(49, 63, 86);
        button.ForeColor = primary ? Color.FromArgb(18, 37, 34) : Color.FromArgb(230, 236, 245);
        button.Click += action;
        Controls.Add(button);
    }

    async Task Run(bool? connect)
    {
        // All three buttons are disabled so a second run cannot start before this one ends;
        // finally re-enables them even on failure.
        play.Enabled = solo.Enabled = sync.Enabled = false;
        try
        {
            LocalSettings settings = new LocalSettings();
            settings.Nick = nick.Text.Trim();
            // The Minecraft folder comes from saved settings, or the default, and is never edited
            // in the window.
            settings.Minecraft = minecraft;
            settings.MemoryGiB = (int)memory.Value;
            IProgress<string> progress = new Progress<string>(ShowStatus);
            // Running the core off the UI thread keeps the window responsive; any exception it
            // throws surfaces at this await and reaches the catch.
            await Task.Run(delegate
            {
                return core.Run(settings, connect, progress);
            });
        }
        catch (Exception failure)
        {
            status.Text = "Проверь параметры и доступ к ZMine.";
            MessageBox.Show(this, failure.Message, "ZMine", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            play.Enabled = solo.Enabled = sync.Enabled = true;
        }
    }

    async Task RefreshPlayers()
    {
        if (checkingPlayers) return;
        checkingPlayers = true;
        try
        {
            PlayerCount count = await Task.Run(delegate { return GetModeStatus(); });
            // The window may have closed during the await, so disposed labels are not touched.
            if (IsDisposed) return;
            players.Text = "Сервер доступен   ·   Игроки " + count.Online + " / " + count.Maximum;
            players.ForeColor = Color.FromArgb(123, 228, 191);
        }
        catch (Exception)
        {
            // Any failure of the status query is reported as the server being unreachable.
            if (IsDisposed) return;
            players.Text = "Сервер недоступен";
            players.ForeColor = Color.FromArgb(244, 183, 117);
        }
        finally { checkingPlayers = false; }
    }

    void ShowStatus(string message)
    {
        status.Text = message;
    }

    PlayerCount GetModeStatus()
    {
        return core.GetModeStatus();
    }
}
