/*
 * Builds the tray icon and its menu, which drive the session. The choice submenus are rebuilt each
 * time they open, from Settings.Shared and the present displays, so their checks show the current
 * values. Picking an entry writes the setting and restarts or relinks the session. Session events
 * arrive on other threads, so they are posted to the UI context captured at construction, and the
 * tray must be built on the UI thread.
 */
using System.Windows.Forms;

namespace Sidekik;

/// <summary>The tray icon and its menu: the session's state, link, resolution and display choices.</summary>
sealed class Tray : IDisposable
{
    readonly Session _session;
    readonly ContextMenuStrip _menu = new();
    readonly ToolStripMenuItem _state = new() { Enabled = false };
    readonly NotifyIcon _icon;
    readonly SynchronizationContext _ui;

    public Tray(Session session)
    {
        _session = session;
        // Creating the menu installed the Forms context: the session's events come off the UI thread.
        _ui = SynchronizationContext.Current!;
        _icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = _menu };
        _menu.Items.Add(_state);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Choices("Connection", () => Enum.GetValues<LinkMode>().Select(m =>
            (LinkModes.Title(m), m == Settings.Shared.LinkMode, (Action)(() => _session.SetLink(m))))));
        _menu.Items.Add(Choices("Resolution", () => Enum.GetValues<ResolutionMode>().Select(m =>
            (ResolutionModes.Title(m), m == Settings.Shared.ResolutionMode, (Action)(() =>
            {
                Settings.Shared.ResolutionMode = m;
                _session.Restart();
            })))));
        // "Automatic" is listed first, with the device key "auto"; the current entry is matched
        // without regard to case.
        _menu.Items.Add(Choices("Display", () => Displays.All().Select(m => (Title: m.MenuTitle, m.Device))
            .Prepend((Title: "Automatic", Device: "auto")).Select(d =>
            (d.Title, d.Device.Equals(Settings.Shared.Display, StringComparison.OrdinalIgnoreCase), (Action)(() =>
            {
                Settings.Shared.Display = d.Device;
                Settings.Shared.Save();
                _session.Restart();
            })))));
        _menu.Items.Add("Refresh picture", null, (_, _) => _session.Restart());
        _menu.Items.Add("Reconnect tablet", null, (_, _) => _session.Reconnect());
        _menu.Items.Add(new ToolStripSeparator());
        // The session is stopped first; the icon is hidden so it does not linger in the tray; then
        // the message loop ends.
        _menu.Items.Add("Quit", null, (_, _) =>
        {
            _session.Stop();
            _icon.Visible = false;
            Application.Exit();
        });

        ShowState();
        _icon.Visible = true;
        // Post queues the update without making the raising thread wait for the UI.
        _session.Changed += () => _ui.Post(_ => ShowState(), null);
        _session.LinkAdopted += m => _ui.Post(_ =>
            _icon.ShowBalloonTip(4000, "Sidekik", "The tablet chose " + LinkModes.Title(m), ToolTipIcon.Info), null);
    }

    void ShowState()
    {
        string text = _session.StateText;
        _state.Text = text;
        // A 200-character state text shows its first 127 characters in the tip, while the menu
        // entry keeps the full text.
        _icon.Text = text.Length > 127 ? text[..127] : text;   // NotifyIcon refuses longer tips
    }

    /// <summary>A submenu whose entries are built each time it opens, the current one checked.</summary>
    static ToolStripMenuItem Choices(string title, Func<IEnumerable<(string Label, bool Current, Action Choose)>> entries)
    {
        var menu = new ToolStripMenuItem(title);
        menu.DropDownItems.Add("…");   // a placeholder, so the submenu arrow shows
        menu.DropDownOpening += (_, _) =>
        {
            // This also removes the placeholder before the real entries are added.
            menu.DropDownItems.Clear();
            foreach (var (label, current, choose) in entries())
                menu.DropDownItems.Add(new ToolStripMenuItem(label, null, (_, _) => choose()) { Checked = current });
        };
        return menu;
    }

    public void Dispose()
    {
        // Disposing the icon removes it from the tray.
        _icon.Dispose();
        _menu.Dispose();
    }
}
