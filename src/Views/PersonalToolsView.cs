/*
 * A WPF control with two tabs: a local encrypted vault, and a review-then-delete cleanup for old
 * temporary files. Unlock turns the master password into UTF-8 bytes and loads entries through
 * PersonalVault on a worker thread. Those bytes and the entry list stay in fields until Lock wipes
 * them. Every later write goes through Commit, which re-encrypts a copy of the whole list and
 * passes along the hash recorded at the last load or save. Lock increments a generation counter,
 * and each awaited result is dropped if that counter has moved. One busy flag is shared by the
 * vault and cleanup handlers, so only one background operation runs at a time.
 */
namespace Quarivio.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quarivio.Core;
using Quarivio.Core.Optimization;
using Quarivio.Desktop;
using System.Windows; using System.Windows.Controls; using System.Windows.Automation; using System.Windows.Media; using System.Windows.Threading;

public sealed class PersonalToolsView : UserControl
{
    /// <summary>
    /// A null records means the vault is locked, and password holds the master password bytes only
    /// while it is unlocked. Every Lock increments generation, so async code that captured the old
    /// value knows its result is stale.
    /// </summary>
    private List<VaultEntry>? records; private byte[]? password; private bool busy; private int generation;
    /// <summary>
    /// This is the hash returned by the last Load or Save, and it is handed to the next Save as the
    /// expected value.
    /// </summary>
    private string? diskHash;
    /// <summary>
    /// This holds the id of the entry armed by the first delete click, and Guid.Empty means none is
    /// armed. Changing the selection or locking resets it.
    /// </summary>
    private Guid pendingDelete;
    /// <summary>
    /// This is an absolute UTC deadline set once at unlock. Saving does not extend it, so the
    /// session ends two minutes after unlock whatever the activity.
    /// </summary>
    private DateTime unlockedUntil;
    private readonly PasswordBox master = new() { MaxLength = 256 }, secret = new() { MaxLength = 1024 };
    private readonly TextBox title = new() { MaxLength = 120 }, account = new() { MaxLength = 256 }, expiry = new() { MaxLength = 5 };
    /// <summary>
    /// The items are plain strings, which is why Save casts SelectedItem to string.
    /// </summary>
    private readonly ComboBox kind = new() { ItemsSource = new[] { "Password", "Card" }, SelectedIndex = 0 };
    private readonly ListBox entries = new() { Height = 140 }; private readonly ListBox candidates = new() { Height = 180, SelectionMode = SelectionMode.Extended };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }, revealed = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel vault = new();
    private readonly StackPanel editor = new();
    private readonly TextBlock cleanupStatus = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// This timer is started only by a successful unlock and never restarted by activity; it backs
    /// up the unlockedUntil check.
    /// </summary>
    private readonly DispatcherTimer lockTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private readonly DispatcherTimer revealTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    public PersonalToolsView(bool vaultOnly = false)
    {
        // Both status lines are polite live regions that announce whenever their text changes.
        AutomationProperties(); foreach (var message in new[] { status, cleanupStatus })
        { System.Windows.Automation.AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite); Quarivio.Themes.LiveRegionBehavior.SetAnnounceOnTextChange(message, true); }
        System.Windows.Automation.AutomationProperties.SetName(entries, "Saved vault entries"); System.Windows.Automation.AutomationProperties.SetName(candidates, "Temporary files available for review");
        var tabs = new TabControl { Margin = new Thickness(28, 20, 28, 0) };
        var vaultTab = new ScrollViewer { Content = vault, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        tabs.Items.Add(new TabItem { Header = "Encrypted vault", Content = vaultTab });
        var care = new StackPanel { Margin = new Thickness(0, 20, 0, 40), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        // When vaultOnly is true the care panel is still filled below but never added to a tab.
        if (!vaultOnly) tabs.Items.Add(new TabItem { Header = "PC care", Content = new ScrollViewer { Content = care, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Content = tabs;
        vault.Margin = new Thickness(0, 20, 0, 40); vault.MaxWidth = 900;
        AddText(vault, "Your private vault", 28); AddText(vault, "Keep passwords and card details on this PC, protected by your master password and Windows account.");
        var unlock = Card(vault); AddText(unlock, "Unlock your vault", 18);
        Field(unlock, "Master password · at least 12 characters", master);
        var row = new WrapPanel(); unlock.Children.Add(row); Button(row, "Create or unlock vault", Unlock, "DxButtonPrimary"); Button(row, "Lock vault", (_, _) => Lock());
        status.Text = "Your vault is locked."; status.Margin = new Thickness(0, 12, 0, 0); status.SetResourceReference(ForegroundProperty, "DxTextMuted"); unlock.Children.Add(status);
        AddText(vault, "Auto-locks after two minutes, when you leave this page, or when this window loses focus. No cloud sync or password recovery. Never store a CVV, PIN or one-time code.", 12);
        AddText(vault, "Your vault stays available after a license expires. Open Quarivio.exe --vault using the same Windows account.", 12);
        var card = Card(vault); card.Children.Add(editor); editor.IsEnabled = false; editor.Visibility = Visibility.Collapsed;
        ((Border)card.Parent).SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = editor });
        AddText(editor, "Saved entries", 18); editor.Children.Add(entries);
        // Clearing the secret box here is what makes a blank secret on Save mean keeping the
        // selected entry's stored value. Clearing pendingDelete cancels an armed delete.
        entries.SelectionChanged += (_, _) => { pendingDelete = Guid.Empty; revealed.Text = ""; secret.Clear(); if (entries.SelectedItem is VaultEntry e) { title.Text = e.Title; account.Text = e.Account; kind.SelectedItem = e.Kind; expiry.Text = e.Expiry; } };
        Field(editor, "Name · for example, work email", title); Field(editor, "Entry type", kind); Field(editor, "Username or cardholder", account); Field(editor, "Password or card number (blank keeps selected value)", secret); Field(editor, "Card expiry MM/YY (cards only)", expiry);
        // With no selection, Save has no original entry, so it creates a fresh Guid and no stored
        // secret is carried over.
        var actions = new WrapPanel(); editor.Children.Add(actions); Button(actions, "Save entry", Save, "DxButtonPrimary"); Button(actions, "New entry", (_, _) => { entries.SelectedItem = null; title.Clear(); account.Clear(); expiry.Clear(); secret.Clear(); revealed.Text = ""; });
        // SessionOpen may lock the vault right here if the deadline has passed. Restarting the
        // timer gives a full 15 seconds from the latest click.
        Button(actions, "Reveal for 15 seconds", (_, _) => { if (!busy && SessionOpen() && entries.SelectedItem is VaultEntry e) { revealed.Text = e.Secret; revealTimer.Stop(); revealTimer.Start(); } }); editor.Children.Add(revealed);
        Button(editor, "Delete selected entry", DeleteEntry, "DxButtonDanger");
        lockTimer.Tick += (_, _) => Lock(); revealTimer.Tick += (_, _) => { revealed.Text = ""; revealTimer.Stop(); };
        // SessionSwitch is a static system event, so it has to be removed on unload or it keeps
        // referencing this view.
        Unloaded += (_, _) => { Lock(); Microsoft.Win32.SystemEvents.SessionSwitch -= SessionSwitch; if (Window.GetWindow(this) is { } unloadWindow) unloadWindow.Deactivated -= Deactivated; };
        // Removing each handler before adding it keeps repeated Loaded events from attaching
        // duplicates.
        Loaded += (_, _) => { Microsoft.Win32.SystemEvents.SessionSwitch -= SessionSwitch; Microsoft.Win32.SystemEvents.SessionSwitch += SessionSwitch; if (Window.GetWindow(this) is { } loadedWindow) { loadedWindow.Deactivated -= Deactivated; loadedWindow.Deactivated += Deactivated; } };
        // SelectionChanged bubbles up from the entries list and the kind combo box as well. The
        // OriginalSource check makes only real tab switches lock the vault.
        tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.OriginalSource, tabs)) Lock(); };
        // PC care
        AddText(care, "A little more breathing room", 28); AddText(care, "Find older temporary files, review the list, and choose what to remove. Nothing is deleted until you confirm.");
        var cleanup = Card(care); AddText(cleanup, "Review temporary files", 18);
        var cleanupButtons = new WrapPanel(); cleanup.Children.Add(cleanupButtons);
        Button(cleanupButtons, "Find temporary files", ScanTemp, "DxButtonPrimary");
        // The divisor is 1024³, and integer division truncates, so 5.9 GB free shows as 5 GB.
        Button(cleanupButtons, "Refresh storage", (_, _) => { try { var drive = new DriveInfo(Path.GetPathRoot(SafeTempCleaner.UserTemp)!); cleanupStatus.Text = $"{drive.AvailableFreeSpace / 1073741824} GB available on {drive.Name}. No settings changed."; } catch { cleanupStatus.Text = "Storage overview is unavailable."; } });
        candidates.Margin = new Thickness(0, 12, 0, 10); cleanup.Children.Add(candidates);
        Button(cleanup, "Delete selected files…", CleanTemp, "DxButtonDanger"); cleanupStatus.Text = "Start with Find temporary files. You can review every file before deleting it."; cleanupStatus.Margin = new Thickness(0, 12, 0, 0); cleanupStatus.SetResourceReference(ForegroundProperty, "DxTextMuted"); cleanup.Children.Add(cleanupStatus);
        AddText(care, "Only .tmp and .log files directly in your user Temp folder, older than seven days, are eligible. Active, linked, replaced and system files are skipped.", 12);
        AddText(care, "This cleanup leaves documents, browser profiles, Windows Update, the registry and the Recycle Bin alone. It does not change services or promise a speed boost.", 12);
    }

    private void AutomationProperties()
    {
        System.Windows.Automation.AutomationProperties.SetName(this, "Vault and PC care");
    }

    private static StackPanel Card(Panel parent)
    {
        // This returns the inner panel for callers to fill, and the panel's Parent is the Border
        // that the constructor binds.
        var panel = new StackPanel(); var card = new Border { Child = panel, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), Padding = new Thickness(22), Margin = new Thickness(0, 8, 0, 16) };
        card.SetResourceReference(Border.BackgroundProperty, "DxBgCard");
        card.SetResourceReference(Border.BorderBrushProperty, "DxBorderSoft");
        parent.Children.Add(card); return panel;
    }
    private static void AddText(Panel panel, string text, int size = 14)
    {
        // Text at size 18 or above is treated as a heading: semibold with the main text brush.
        // Smaller text gets the muted brush.
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = size >= 18 ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        t.SetResourceReference(TextBlock.ForegroundProperty, size >= 18 ? "DxText" : "DxTextMuted"); panel.Children.Add(t);
    }
    // Explicit labels remain useful for keyboard and screen-reader users.
    private static void Field(Panel panel, string label, Control control) { panel.Children.Add(new Label { Content = label, Target = control }); control.Margin = new Thickness(0, 0, 0, 8); System.Windows.Automation.AutomationProperties.SetName(control, label); panel.Children.Add(control); }
    private static void Button(Panel panel, string text, RoutedEventHandler handler, string? style = null) { var b = new Button { Content = text, Margin = new Thickness(0, 6, 8, 6), Height = 36, Padding = new Thickness(14, 0, 14, 0), HorizontalAlignment = HorizontalAlignment.Left }; if (style is not null) b.SetResourceReference(FrameworkElement.StyleProperty, style); System.Windows.Automation.AutomationProperties.SetName(b, text); b.Click += handler; panel.Children.Add(b); }

    private void Deactivated(object? sender, EventArgs e) => Lock();
    private void SessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Any switch other than an unlock, such as a lock, logoff or disconnect, locks the vault.
        // SystemEvents does not raise this on the UI thread, so Lock is marshalled to the
        // dispatcher at Send priority.
        if (e.Reason != Microsoft.Win32.SessionSwitchReason.SessionUnlock)
            try { Dispatcher.BeginInvoke(new Action(Lock), DispatcherPriority.Send); } catch { }
    }
    private bool SessionOpen()
    {
        if (records is null) return false;
        // Checking the deadline here locks the vault even if the DispatcherTimer tick has been
        // delayed.
        if (DateTime.UtcNow >= unlockedUntil) { Lock(); return false; }
        return true;
    }
    private void Lock()
    {
        // The generation bump comes first, so any Unlock or Commit still awaiting sees that it is
        // stale and discards its result.
        generation++; pendingDelete = Guid.Empty; lockTimer.Stop(); revealTimer.Stop(); editor.IsEnabled = false; editor.Visibility = Visibility.Collapsed; revealed.Text = ""; master.Clear(); secret.Clear(); title.Clear(); account.Clear(); expiry.Clear(); entries.ItemsSource = null;
        // The strings on the entry objects are blanked before the list is dropped, because the
        // list box or a pending operation may still hold them.
        if (records is not null) foreach (var entry in records) { entry.Title = entry.Account = entry.Secret = entry.Expiry = string.Empty; }
        records = null;
        // The password bytes are zeroed in place before the reference is released.
        if (password is not null) Array.Clear(password, 0, password.Length); password = null; diskHash = null; status.Text = "Vault locked.";
    }
    /// <summary>
    /// The BSTR is copied into a char array, encoded, and then both copies are cleared. The caller
    /// owns the returned byte array and must clear it.
    /// </summary>
    private static byte[] PasswordBytes(System.Security.SecureString secure)
    {
        var pointer = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(secure); var chars = new char[secure.Length];
        try { System.Runtime.InteropServices.Marshal.Copy(pointer, chars, 0, chars.Length); return System.Text.Encoding.UTF8.GetBytes(chars); }
        finally { Array.Clear(chars, 0, chars.Length); System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(pointer); }
    }
    private async void Unlock(object sender, RoutedEventArgs args)
    {
        // A second unlock while one is running, or while already unlocked, is ignored.
        if (busy || records is not null) return;
        // The length counts UTF-16 characters. A short password is rejected before any bytes are
        // made.
        using var secure = master.SecurePassword; if (secure.Length < 12) { status.Text = "Use at least 12 characters for the master password."; return; }
        var pending = PasswordBytes(secure); master.Clear();
        busy = true;
        // The modal dialog below can deactivate the window, which calls Lock, so the epoch is
        // captured again after the dialog.
        var epoch = generation;
        try
        {
            var create = !PersonalVault.Exists;
            // Cancelling returns here, and the finally block still zeroes the pending bytes.
            if (create && MessageBox.Show("Create this local vault? Losing the master password or Windows account means losing access. This vault does not sync or have recovery.", "Create vault", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;
            // On first use an empty list is saved with the create flag and no expected hash, then
            // loaded back through the same path as an existing vault.
            epoch = generation; var loaded = await Task.Run(() => { if (create) PersonalVault.Save(new List<VaultEntry>(), pending, true, null); return (PersonalVault.Load(pending, out var loadedHash), loadedHash); });
            // If a lock happened during loading, the loaded secrets are blanked. The pending bytes
            // are still set, so the finally block wipes them.
            if (epoch != generation) { foreach (var item in loaded.Item1) item.Secret = string.Empty; return; }
            // Setting pending to null hands the bytes to the password field, so the finally block
            // does not wipe the live key.
            records = loaded.Item1; password = pending; pending = null!; diskHash = loaded.Item2; unlockedUntil = DateTime.UtcNow.AddMinutes(2); entries.ItemsSource = records; editor.IsEnabled = true; editor.Visibility = Visibility.Visible; status.Text = "Unlocked. Your vault will lock again in two minutes."; lockTimer.Start();
        }
        catch { status.Text = "Vault could not be unlocked. Check the password and Windows account. No vault was replaced."; }
        finally { busy = false; if (pending is not null) Array.Clear(pending, 0, pending.Length); }
    }
    private async Task Commit(List<VaultEntry> next)
    {
        // The epoch is captured before the await. The password is cloned because Lock can clear
        // the field mid-save, and the clone is zeroed in the finally block.
        if (password is null) throw new IOException("Vault is locked.");
        // The save works on copies, so records changes only when the write succeeds and the
        // generation still matches.
        var snapshot = next.Select(entry => new VaultEntry { Id = entry.Id, Title = entry.Title, Kind = entry.Kind, Account = entry.Account, Secret = entry.Secret, Expiry = entry.Expiry }).ToList();
        var pending = (byte[])password.Clone(); var expected = diskHash; var epoch = generation;
        busy = true; editor.IsEnabled = false; status.Text = "Encrypting and saving locally…";
        // If the vault was locked during the save, the copies' secrets are blanked and diskHash is
        // not updated.
        try { var newHash = await Task.Run(() => PersonalVault.Save(snapshot, pending, false, expected)); if (epoch != generation) { foreach (var item in snapshot) item.Secret = string.Empty; return; } diskHash = newHash; records = snapshot; // bind a fresh object so the list definitely repanes
            entries.ItemsSource = null; entries.ItemsSource = records; secret.Clear(); revealed.Text = ""; status.Text = "Encrypted vault saved."; }
        finally { Array.Clear(pending, 0, pending.Length); busy = false; editor.IsEnabled = records is not null; }
    }
    private async void Save(object sender, RoutedEventArgs args)
    {
        if (busy || !SessionOpen()) return;
        try
        {
            var original = entries.SelectedItem as VaultEntry;
            // The Id of the selected entry is reused, so the edit replaces it instead of adding a
            // duplicate.
            var entry = new VaultEntry { Id = original?.Id ?? Guid.NewGuid(), Title = title.Text.Trim(), Kind = (string)kind.SelectedItem, Account = account.Text.Trim(), Secret = string.IsNullOrEmpty(secret.Password) ? original?.Secret : secret.Password, Expiry = expiry.Text.Trim() };
            PersonalVault.Validate(entry);
            // The old version is removed by Id and the new one appended, so an edited entry moves
            // to the end of the list. Any exception from Validate or Commit ends in the catch
            // below.
            var copy = records!.Where(item => item.Id != entry.Id).ToList(); copy.Add(entry); await Commit(copy);
        }
        catch { status.Text = "Could not save. Check fields, card number/expiry, or lock and reopen if another window changed the vault."; secret.Clear(); }
    }
    private async void DeleteEntry(object sender, RoutedEventArgs args)
    {
        if (busy || !SessionOpen() || entries.SelectedItem is not VaultEntry selected) return;
        // Deleting takes two clicks on the same entry. If the first click arms entry X and the
        // user selects Y, the selection handler disarms X, and the next click on Y only arms Y.
        if (pendingDelete != selected.Id) { pendingDelete = selected.Id; status.Text = "Press Delete selected entry again to permanently remove this entry. Choose another entry or lock to cancel."; return; }
        // The removed entry object is no longer in records, so its secret is blanked here after a
        // successful save.
        try { await Commit(records!.Where(entry => entry.Id != selected.Id).ToList()); selected.Secret = string.Empty; pendingDelete = Guid.Empty; title.Clear(); account.Clear(); expiry.Clear(); }
        catch { status.Text = "Entry was not deleted. Lock and reopen the vault before retrying."; }
    }
    private async void ScanTemp(object sender, RoutedEventArgs args)
    {
        // Scanning sets the same busy flag as the vault, so vault actions are refused until the
        // scan finishes.
        if (busy) return; busy = true;
        try { var found = await Task.Run(() => SafeTempCleaner.Scan(SafeTempCleaner.UserTemp, DateTime.UtcNow)); candidates.ItemsSource = found; cleanupStatus.Text = $"{found.Count} eligible files ({found.Sum(item => item.Bytes):N0} bytes). Select specific files; no files have been deleted."; }
        catch { cleanupStatus.Text = "Temporary files could not be inspected safely. Nothing changed."; }
        finally { busy = false; }
    }
    private async void CleanTemp(object sender, RoutedEventArgs args)
    {
        if (busy) return; var selected = candidates.SelectedItems.Cast<TempCleanupCandidate>().ToArray();
        if (selected.Length == 0) { cleanupStatus.Text = "Select the files you want to remove first. Nothing has been deleted."; return; }
        // The dialog defaults to No, so pressing Enter does not delete anything.
        if (MessageBox.Show($"Permanently delete {selected.Length} selected temporary files? This does not use the Recycle Bin and cannot be undone.", "Confirm temporary cleanup", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        busy = true;
        // Each file is deleted on its own, and one failure does not stop the rest. Delete is given
        // the current time. With 5 selected and 3 deleted, the message reports 2 skipped. The list
        // is then cleared, so a new scan is needed.
        try { var removed = await Task.Run(() => { var count = 0; foreach (var item in selected) { try { if (SafeTempCleaner.Delete(SafeTempCleaner.UserTemp, item, DateTime.UtcNow)) count++; } catch { } } return count; }); candidates.ItemsSource = null; cleanupStatus.Text = $"Deleted {removed} selected files. Skipped {selected.Length - removed} active, changed or unavailable files. Scan again for a fresh preview."; }
        finally { busy = false; }
    }
}
