/*
 * Shows the capture library as a thumbnail list that is sorted, grouped and filtered, and runs
 * save, copy, delete and drag-out on the selection. The constructor wraps an observable collection
 * of HistoryEntry in a collection view, subscribes to the library's Added, Deleted and Changed
 * events, and then calls Reload to fill the entries. Each library handler goes through the
 * Dispatcher before it touches the collection. Thumbnails are decoded on a background task and
 * assigned on the UI thread, and a cancellation source tied to Closed stops that loop. UpdateState
 * refreshes buttons, empty-state text and the status line after each change, and _busy blocks
 * actions while an export runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LorroNia.Capture;
using LorroNia.Infrastructure;
using LorroNia.Library;
using LorroNia.Licensing;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace LorroNia.Tray;

/// The browsable capture library: thumbnails grouped by day, searchable, with
/// save / copy / delete / drag.
public partial class HistoryWindow : Window
{
    private readonly LibraryStore _library;
    /// <summary>
    /// Held as a function and read at each use, so the current default folder applies without
    /// rebuilding the window.
    /// </summary>
    private readonly Func<string> _defaultFolder;
    private readonly Action<LibraryItem> _open;
    private readonly ObservableCollection<HistoryEntry> _entries = [];
    private readonly ICollectionView _view;
    /// <summary>
    /// Cancelled in Closed. Background thumbnail loops check it between items.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    public HistoryWindow(LibraryStore library, Func<string> defaultFolder, Action<LibraryItem> open)
    {
        InitializeComponent();
        _library = library;
        _defaultFolder = defaultFolder;
        _open = open;

        // Sorted newest first and grouped by the Group label. The filter reads SearchBox.Text only
        // when it is evaluated, so typing changes nothing until SearchBox_TextChanged calls
        // Refresh.
        _view = CollectionViewSource.GetDefaultView(_entries);
        _view.SortDescriptions.Add(new(nameof(HistoryEntry.CreatedAt), ListSortDirection.Descending));
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HistoryEntry.Group)));
        _view.Filter = o => HistoryGrouping.Matches(((HistoryEntry)o).Item.Info, SearchBox.Text);
        Thumbnails.ItemsSource = _view;

        // Every add, remove or clear refreshes the counts and the empty state, including once per
        // Add during Reload.
        _entries.CollectionChanged += (_, _) => UpdateState();

        _library.Added += OnLibraryAdded;
        _library.Deleted += OnLibraryDeleted;
        _library.Changed += OnLibraryChanged;

        // The library outlives the window, so the window has to unhook itself or
        // every reopen would add one more set of handlers.
        Closed += (_, _) =>
        {
            _closing.Cancel();
            _library.Added -= OnLibraryAdded;
            _library.Deleted -= OnLibraryDeleted;
            _library.Changed -= OnLibraryChanged;
        };

        Reload();
    }

    /// The hint says what the user actually bound, so it cannot drift from the
    /// default or from whatever they changed it to.
    public void SetHotkeyHint(string hotkey) => HintText.Text = "Press " + hotkey + " to take a screenshot.";

    // -- Library ------------------------------------------------------

    private void Reload()
    {
        // One timestamp for the whole reload, so every entry is grouped against the same moment.
        var now = DateTime.Now;
        _entries.Clear();
        foreach (var item in _library.LoadAll())
            _entries.Add(new HistoryEntry(item, now));

        // A snapshot copy, so the worker never enumerates the ObservableCollection while the UI
        // thread changes it.
        LoadThumbnailsAsync([.. _entries]);
        // Set after the adds, whose UpdateState calls saw the old size. The final UpdateState
        // shows the new total.
        _librarySize = _library.TotalBytes();
        UpdateState();
    }

    /// Off the UI thread. Decoding the thumbnails on the UI thread would freeze the
    /// window when it opens over a few hundred captures.
    private void LoadThumbnailsAsync(IReadOnlyList<HistoryEntry> entries)
    {
        // The token is also given to Task.Run, so a task cancelled before it starts never runs.
        var token = _closing.Token;
        _ = Task.Run(() =>
        {
            foreach (var entry in entries)
            {
                // Checked per entry, so closing stops decoding at the next item. Assignments
                // already queued still run.
                if (token.IsCancellationRequested) return;
                try
                {
                    var thumb = LibraryStore.LoadBitmap(entry.Item.ThumbnailPath, 0);
                    _ = Dispatcher.BeginInvoke(() => entry.Thumbnail = thumb);
                }
                catch (Exception ex) { Log.Warn("Thumbnail failed for " + entry.Item.Id, ex); }
            }
        }, token);
    }

    private void OnLibraryAdded(LibraryItem item)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            var entry = new HistoryEntry(item, DateTime.Now);
            // Updated before Add, because Add triggers UpdateState through CollectionChanged, and
            // that reads _librarySize.
            _librarySize = _library.TotalBytes();
            _entries.Add(entry);
            LoadThumbnailsAsync([entry]);
        });
    }

    private void OnLibraryChanged(LibraryItem item)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            // This capture's thumbnail changed on disk. Decode the new file.
            foreach (var entry in _entries.Where(e => e.Item.Id == item.Id))
                LoadThumbnailsAsync([entry]);
        });
    }

    private void OnLibraryDeleted(IReadOnlyList<string> ids)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            // The grid has to follow the library or it shows deleted captures.
            _librarySize = _library.TotalBytes();
            // ToList collects the matches first, because removing from _entries while enumerating
            // it would throw. As in OnLibraryAdded, the size is set before the removals fire
            // UpdateState.
            foreach (var entry in _entries.Where(e => ids.Contains(e.Item.Id)).ToList())
                _entries.Remove(entry);
        });
    }

    // -- Selection ----------------------------------------------------

    private List<HistoryEntry> Selected => [.. Thumbnails.SelectedItems.Cast<HistoryEntry>().OrderBy(e => e.CreatedAt)];

    /// <summary>
    /// Save and Delete need at least one selected entry and Copy exactly one. All are disabled
    /// while _busy. A message replaces the summary line, but buttons and empty state still refresh.
    /// </summary>
    private void UpdateState(string? message = null)
    {
        var selected = Thumbnails.SelectedItems.Count;
        SaveToButton.IsEnabled = SaveDefaultButton.IsEnabled = DeleteButton.IsEnabled = selected > 0 && !_busy;
        CopyButton.IsEnabled = selected == 1 && !_busy;

        // Counts only entries that pass the filter. The title tells an empty library apart from a
        // search with no matches, and the hotkey hint shows only for an empty library.
        var visible = _view.Cast<object>().Count();
        EmptyState.Visibility = visible == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = _entries.Count == 0 ? "No captures yet" : "No captures match your search";
        HintText.Visibility = _entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (message != null)
        {
            StatusText.Text = message;
            return;
        }

        // For example, 3 entries, 5242880 bytes and 2 selected give "3 captures · 5.0 MB · 2
        // selected".
        var size = FormatBytes(_librarySize);
        var total = _entries.Count == 1 ? "1 capture" : $"{_entries.Count} captures";
        StatusText.Text = selected > 0 ? $"{total} · {size} · {selected} selected" : $"{total} · {size}";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _view.Refresh();
        UpdateState();
    }

    private void Thumbnails_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

    private void Thumbnails_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // EntryAt walks up from the clicked element, so a double-click on empty space between
        // items opens nothing.
        var entry = EntryAt(e.OriginalSource);
        if (entry != null) _open(entry.Item);
    }

    private void Thumbnails_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Like the buttons, the keys do nothing while an export runs.
            case Key.Delete when !_busy:
                // Reuses the button handlers, which ignore sender and e.
                Delete_Click(sender, e);
                e.Handled = true;
                break;
            // Needs Control alone, so Ctrl+Shift+C does not copy.
            case Key.C when Keyboard.Modifiers == ModifierKeys.Control && !_busy:
                Copy_Click(sender, e);
                e.Handled = true;
                break;
            // Enter opens a capture only when exactly one is selected.
            case Key.Enter when Selected.Count == 1:
                _open(Selected[0].Item);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Handled at window level in the preview phase, so Ctrl+F reaches the search box wherever
    /// focus is.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.IsKeyboardFocused && SearchBox.Text.Length > 0)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    // -- Actions ------------------------------------------------------

    private async void SaveTo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Save captures to", InitialDirectory = _defaultFolder() };
        // A cancelled dialog exports nothing.
        if (dialog.ShowDialog(this) == true)
            await ExportAsync(dialog.FolderName);
    }

    private async void SaveDefault_Click(object sender, RoutedEventArgs e)
        => await ExportAsync(_defaultFolder());

    private async Task ExportAsync(string folder)
    {
        // Selected is ordered by CreatedAt ascending, so captures export oldest first. An empty
        // selection returns before _busy is touched.
        var items = Selected.Select(s => s.Item).ToList();
        if (items.Count == 0) return;
        // Set before the await, so the buttons and keys cannot start a second export while this
        // one runs.
        _busy = true;
        UpdateState($"Saving {items.Count} capture(s)…");
        try
        {
            // Export runs on the thread pool. The await resumes on the UI thread, where the status
            // is updated.
            var files = await Task.Run(() => _library.Export(items, folder));
            Log.Info($"History: saved {files.Count} capture(s) to {folder}");
            // Cleared before UpdateState so the buttons re-enable in the same update.
            _busy = false;
            UpdateState(files.Count == 1 ? "Saved " + Path.GetFileName(files[0]) + " to " + folder : $"Saved {files.Count} captures to {folder}");
        }
        catch (Exception ex)
        {
            Log.Error($"History: saving to {folder} failed", ex);
            _busy = false;
            // On failure the status reverts to the summary before the warning box is shown.
            UpdateState();
            MessageBox.Show(this, "LorroNia couldn't save to " + folder + ".\n\n" + ex.Message, "LorroNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The list pattern binds the single selected entry. Zero or several selected return
        // quietly, which also covers Ctrl+C.
        if (Selected is not [var only]) return;
        try
        {
            var image = CapturedImage.FromBitmap(_library.RenderFlattened(only.Item));
            // A false result from ClipboardImage.Set is reported as the clipboard being held, and
            // the user can retry.
            UpdateState(ClipboardImage.Set(image)
                ? $"Copied {image.Width} × {image.Height} to the clipboard"
                : "Another app is holding the clipboard. Try again.");
        }
        catch (Exception ex)
        {
            Log.Error("History: copy failed for " + only.Item.Id, ex);
            UpdateState("Couldn't copy this capture. Details are in the log folder.");
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var selected = Selected;
        if (selected.Count == 0) return;
        var items = selected.Select(s => s.Item).ToList();
        var noun = items.Count == 1 ? "this capture" : $"these {items.Count} captures";
        // The default button is No, so pressing Enter in the prompt cancels.
        if (MessageBox.Show(this, "Move " + noun + " to the Recycle Bin?", "Delete captures",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // The list is not changed here. Entries leave only through OnLibraryDeleted.
        try { _library.Delete(items); }
        catch (Exception ex)
        {
            Log.Error("History: delete failed", ex);
            MessageBox.Show(this, "LorroNia couldn't delete the captures.\n\n" + ex.Message, "LorroNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // -- Drag out -----------------------------------------------------

    private Point? _pressPoint;
    /// <summary>
    /// An entry whose "select only this one" is postponed from mouse-down to mouse-up.
    /// </summary>
    private HistoryEntry? _deferredSelect;
    private bool _busy;
    /// <summary>
    /// Cached so that UpdateState, which runs on every collection change, does not ask the library
    /// for its size each time.
    /// </summary>
    private long _librarySize;

    private void Thumbnails_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pressPoint = null;
        _deferredSelect = null;
        var entry = EntryAt(e.OriginalSource);
        // A second click of a double-click records no press point, so it cannot start a drag.
        if (entry == null || e.ClickCount > 1) return;
        _pressPoint = e.GetPosition(Thumbnails);

        // Already selected and part of a multi-selection: deselect on mouse-up, not now,
        // because a press that turns into a drag must keep the whole selection.
        if (Thumbnails.SelectedItems.Contains(entry) && Thumbnails.SelectedItems.Count > 1
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            _deferredSelect = entry;
            // Marking the press handled stops the ListBox from collapsing the selection. Because
            // that also skips its focus handling, focus is set by hand.
            e.Handled = true;
            Thumbnails.Focus();
        }
    }

    private void Thumbnails_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A press-up without a drag is what the user meant by "click this one".
        if (_deferredSelect != null)
        {
            Thumbnails.SelectedItems.Clear();
            Thumbnails.SelectedItem = _deferredSelect;
        }
        _pressPoint = null;
        _deferredSelect = null;
    }

    private void Thumbnails_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Needs a press recorded over an item with the left button still down.
        if (_pressPoint is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(Thumbnails) - start;
        // Movement below the system drag distance on both axes still counts as a click.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Cleared so the drag starts only once and the deferred single-select does not fire on the
        // mouse-up after it.
        _pressPoint = null;
        _deferredSelect = null;

        var items = Selected.Select(s => s.Item).ToList();
        if (items.Count > 0) StartDrag(items);
    }

    /// Exports the captures to a fresh folder and drags them out as files; a single
    /// capture also goes along as PNG data.
    private void StartDrag(IReadOnlyList<LibraryItem> items)
    {
        try
        {
            // A timestamped subfolder down to the millisecond, so each drag exports into its own
            // folder.
            var folder = Path.Combine(AppPaths.DragOutFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            var files = _library.Export(items, folder);
            var data = new DataObject();
            data.SetFileDropList([.. files]);
            if (items.Count == 1)
                data.SetData("PNG", new MemoryStream(File.ReadAllBytes(files[0])), autoConvert: false);

            // Blocks until the drop ends. Only Copy is offered.
            var effect = DragDrop.DoDragDrop(Thumbnails, data, DragDropEffects.Copy);
            Log.Info($"History: dragged {files.Count} capture(s) out ({effect})");
        }
        catch (Exception ex)
        {
            Log.Error("History: drag out failed", ex);
            UpdateState("Couldn't drag the captures out. Details are in the log folder.");
        }
    }

    // ------------------------------------------------------------------

    private static HistoryEntry? EntryAt(object source)
    {
        // Climbs visual parents for visuals and logical parents otherwise, for elements that are
        // not visuals, such as text runs. It returns the first ListBoxItem bound to a
        // HistoryEntry, or null.
        for (DependencyObject? d = source as DependencyObject; d != null; d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is ListBoxItem { DataContext: HistoryEntry entry })
                return entry;
        return null;
    }

    /// <summary>
    /// Uses binary units, and KB has no decimal. For example, 512 gives "512 bytes", 2048 gives "2
    /// KB" and 1572864 gives "1.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:0.0} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes"
    };
}
