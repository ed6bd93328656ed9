/*
 * Shows one folder's subfolders and files as DateiEintrag rows with shell icons, and lets the user
 * browse, select, drag files out, drop files in, rename, copy and delete. Setting AktuelleDatei or
 * calling OrdnerLaden rebuilds the list, and _aktuellerPfad, _markierteDatei and _ausgewaehlt
 * carry that state into the handlers. Row handlers work in pairs: Zeile_MouseDown records the
 * pressed row and position, and Zeile_MouseMove and Zeile_Click act only on that same row. Drops
 * bring either real paths or virtual files, which are first written to the temp folder and then
 * copied into the shown folder. Icons come from the shell and are cached statically per extension
 * across all panels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace DokuSuche.Views;

public partial class ExplorerPanel : UserControl
{
    /// <summary>
    /// Host-settable file or folder to show; each new non-empty value opens its folder through
    /// OnAktuelleDateiChanged and bolds the file if it is listed.
    /// </summary>
    public static readonly DependencyProperty AktuelleDateiProperty =
        DependencyProperty.Register(nameof(AktuelleDatei), typeof(string), typeof(ExplorerPanel),
            new PropertyMetadata(null, OnAktuelleDateiChanged));

    public string? AktuelleDatei
    {
        get => (string?)GetValue(AktuelleDateiProperty);
        set => SetValue(AktuelleDateiProperty, value);
    }

    /// <summary>
    /// Raised with the full path when a file row is clicked; clicking a folder row navigates
    /// instead and does not raise it.
    /// </summary>
    public event EventHandler<string>? DateiAusgewaehlt;
    /// <summary>
    /// Raised from a folder row's context menu; Zusammenfassen is true only when the clicked menu
    /// item's Tag is the string True.
    /// </summary>
    public event EventHandler<(string Ordner, bool Zusammenfassen)>? VerzeichnisIndexieren;

    /// <summary>
    /// Folder currently listed, without a trailing separator; empty until the first successful
    /// OrdnerLaden, and DragOver and Drop refuse while it is empty.
    /// </summary>
    private string _aktuellerPfad = "";
    /// <summary>
    /// Path to bold again when the folder is reloaded after a drop.
    /// </summary>
    private string? _markierteDatei;
    /// <summary>
    /// Backing list of DateiListe; cleared and refilled on each load.
    /// </summary>
    private readonly ObservableCollection<DateiEintrag> _eintraege = new();
    /// <summary>
    /// Row currently shown in bold; keyboard commands act on it, and it is null after a load that
    /// matched no file.
    /// </summary>
    private DateiEintrag? _ausgewaehlt;
    /// <summary>
    /// Shared by every panel and keyed by lower-case extension; only successful shell lookups are
    /// stored.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> _iconCache = new();
    private static ImageSource? _ordnerIcon;

    // Drag-from-Explorer
    private DateiEintrag? _mouseDownEintrag;
    /// <summary>
    /// Position at MouseDown, taken relative to the root element, compared with later move
    /// positions to detect a drag.
    /// </summary>
    private Point _mouseDownPosition;

    public ExplorerPanel()
    {
        InitializeComponent();
        // Assigned once; later loads only change the collection's contents.
        DateiListe.ItemsSource = _eintraege;
    }

    private static void OnAktuelleDateiChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ExplorerPanel panel) return;
        var neuerPfad = e.NewValue as string;
        // Null or empty values are ignored, so clearing the property leaves the current folder on
        // screen.
        if (neuerPfad == null || string.IsNullOrEmpty(neuerPfad)) return;

        string ordner;
        // An existing file opens its parent, an existing folder opens itself, and a path that is
        // neither falls back to its parent, which OrdnerLaden ignores if missing. Example:
        // C:\Docs\a.pdf opens C:\Docs with a.pdf marked.
        if (File.Exists(neuerPfad))
            ordner = Path.GetDirectoryName(neuerPfad) ?? neuerPfad;
        else if (Directory.Exists(neuerPfad))
            ordner = neuerPfad;
        else
            ordner = Path.GetDirectoryName(neuerPfad) ?? neuerPfad;

        panel.OrdnerLaden(ordner, neuerPfad);
    }

    /// <summary>
    /// Lists folders first, then files, each group sorted case-insensitively, and bolds the file
    /// whose full path equals markierteDatei ignoring case. An empty or missing folder leaves the
    /// previous listing untouched.
    /// </summary>
    public void OrdnerLaden(string ordnerPfad, string? markierteDatei = null)
    {
        if (string.IsNullOrEmpty(ordnerPfad)) return;

        // Makes C:\Docs\ and C:\Docs give the same name and parent; a root such as C:\ keeps its
        // separator.
        ordnerPfad = Path.TrimEndingDirectorySeparator(ordnerPfad);
        if (!Directory.Exists(ordnerPfad)) return;

        _aktuellerPfad = ordnerPfad;
        _markierteDatei = markierteDatei;

        var dirInfo = new DirectoryInfo(ordnerPfad);
        // Header shows only the last two levels, e.g. C:\Projekte\Akten shows Projekte\Akten, with
        // the full path in the tooltip; a root has no parent, so it shows its own name and Up is
        // disabled.
        var pfadTeil = dirInfo.Parent != null
            ? $"{dirInfo.Parent.Name}\\{dirInfo.Name}"
            : dirInfo.Name;
        PfadTextBlock.Text = pfadTeil;
        PfadTextBlock.ToolTip = ordnerPfad;
        UpButton.IsEnabled = dirInfo.Parent != null;

        // Reset before reading, so a failing read leaves whatever entries were added before the
        // exception, plus the error in the status line.
        _eintraege.Clear();
        _ausgewaehlt = null;

        try
        {
            var dirs = Directory.GetDirectories(ordnerPfad);
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (var dir in dirs)
            {
                var di = new DirectoryInfo(dir);
                _eintraege.Add(new DateiEintrag
                {
                    Name = di.Name,
                    VollPfad = dir,
                    IstOrdner = true,
                    Datum = di.LastWriteTime.ToString("dd.MM.yy"),
                    Icon = HoleOrdnerIcon(),
                    IstAktuell = false,
                    SchriftGewicht = FontWeights.Normal
                });
            }

            var files = Directory.GetFiles(ordnerPfad);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var fi = new FileInfo(file);
                // Exact string comparison of full paths; a mark that is a folder path never
                // matches a file row, so nothing is bolded.
                var istAktuell = string.Equals(file, markierteDatei, StringComparison.OrdinalIgnoreCase);
                var eintrag = new DateiEintrag
                {
                    Name = fi.Name,
                    VollPfad = file,
                    IstOrdner = false,
                    Datum = fi.LastWriteTime.ToString("dd.MM.yy"),
                    Icon = HoleDateiIcon(file),
                    IstAktuell = istAktuell,
                    SchriftGewicht = istAktuell ? FontWeights.SemiBold : FontWeights.Normal
                };
                _eintraege.Add(eintrag);
                if (istAktuell) _ausgewaehlt = eintrag;
            }

            var anzahl = _eintraege.Count;
            // Counts folders and files together; exactly 1 gives the singular.
            StatusTextBlock.Text = $"{anzahl} {(anzahl == 1 ? "Objekt" : "Objekte")}";
        }
        catch (UnauthorizedAccessException)
        {
            StatusTextBlock.Text = "Zugriff verweigert";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Fehler: {ex.Message}";
        }
    }

    // ── Mouse-Down: Eintrag merken ──
    private void Zeile_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.DataContext is DateiEintrag eintrag)
        {
            // Remembered so that a move or click whose press began on a different row is ignored.
            _mouseDownEintrag = eintrag;
            _mouseDownPosition = e.GetPosition(null);
        }
    }

    // ── Drag-from-Explorer ──
    private void Zeile_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not Border border) return;
        if (border.DataContext is not DateiEintrag eintrag) return;

        // Nur der Eintrag, auf dem MouseDown passierte, darf draggen
        if (eintrag != _mouseDownEintrag) return;
        // Folders cannot be dragged out; only files become a FileDrop.
        if (eintrag.IstOrdner) return;

        var diff = e.GetPosition(null) - _mouseDownPosition;
        // Dragging starts only once the pointer passes the system threshold on either axis;
        // smaller jitter stays a click.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // Offers the file's path as a copy-only FileDrop; DoDragDrop blocks until the drop ends.
        var dragData = new DataObject(DataFormats.FileDrop, new[] { eintrag.VollPfad });
        DragDrop.DoDragDrop(border, dragData, DragDropEffects.Copy);
    }

    // ── Selektion ──
    private void Zeile_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not DateiEintrag eintrag) return;
        // Acts only if the press happened on this same row.
        if (eintrag != _mouseDownEintrag) return;

        if (eintrag.IstOrdner)
        {
            // Navigates into the folder with nothing marked; the event is not raised.
            OrdnerLaden(eintrag.VollPfad);
            return;
        }

        // Alte Auswahl aufheben
        if (_ausgewaehlt != null)
        {
            _ausgewaehlt.IstAktuell = false;
            _ausgewaehlt.SchriftGewicht = FontWeights.Normal;
        }

        eintrag.IstAktuell = true;
        eintrag.SchriftGewicht = FontWeights.SemiBold;
        _ausgewaehlt = eintrag;
        // Focus moves to the panel so later key presses reach its handler.
        Focus();
        DateiAusgewaehlt?.Invoke(this, eintrag.VollPfad);
    }

    private void UpButton_Click(object sender, RoutedEventArgs e)
    {
        // The folder being left is passed as the mark; being a folder it matches no file row, so
        // nothing is bolded.
        var parent = Directory.GetParent(_aktuellerPfad);
        if (parent != null)
            OrdnerLaden(parent.FullName, _aktuellerPfad);
    }

    // ── Drop: Dateien kopieren ──
    private void DateiListe_DragOver(object sender, DragEventArgs e)
    {
        if (string.IsNullOrEmpty(_aktuellerPfad))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Accepts real paths and the descriptor formats used for virtual files, and names the
        // target folder in the status line while hovering.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetDataPresent("FileGroupDescriptor") ||
            e.Data.GetDataPresent("FileGroupDescriptorW"))
        {
            e.Effects = DragDropEffects.Copy;
            StatusTextBlock.Text = $"▼ Ablegen in: {new DirectoryInfo(_aktuellerPfad).Name}";
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void DateiListe_DragLeave(object sender, DragEventArgs e)
    {
        // Restores the object count that DragOver replaced.
        var anzahl = _eintraege.Count;
        StatusTextBlock.Text = $"{anzahl} {(anzahl == 1 ? "Objekt" : "Objekte")}";
    }

    private void DateiListe_Drop(object sender, DragEventArgs e)
    {
        if (string.IsNullOrEmpty(_aktuellerPfad)) return;

        // A failed read of virtual files is shown; the files read before it are still copied.
        var paths = HoleDateipfadeAusDrop(e.Data, out var fehler);
        // With no usable paths the status changes only if reading virtual files failed.
        if (paths.Count == 0)
        {
            if (fehler != null) StatusTextBlock.Text = $"Fehler: {fehler}";
            return;
        }

        int geladen = 0, ueberspringen = 0;
        foreach (var quellPfad in paths)
        {
            // Sources that no longer exist are skipped and not counted.
            if (!File.Exists(quellPfad)) continue;
            var ziel = Path.Combine(_aktuellerPfad, Path.GetFileName(quellPfad));
            // A name already present in the target is counted as skipped and never overwritten.
            if (File.Exists(ziel)) { ueberspringen++; continue; }
            // The first failed copy ends the loop with its message and no reload; copies already
            // made stay on disk.
            try { File.Copy(quellPfad, ziel); geladen++; }
            catch (Exception ex) { StatusTextBlock.Text = $"Fehler: {ex.Message}"; return; }
        }

        // Reload keeps the earlier bold file. Example: three files with one already present gives
        // 2 kopiert, 1 bereits vorhanden.
        OrdnerLaden(_aktuellerPfad, _markierteDatei);
        StatusTextBlock.Text = ueberspringen > 0 ? $"{geladen} kopiert, {ueberspringen} bereits vorhanden" : $"{geladen} {(geladen == 1 ? "Datei" : "Dateien")} kopiert ✓";
        if (fehler != null) StatusTextBlock.Text += $" · Fehler: {fehler}";
    }

    /// <summary>
    /// Turns drop data into local paths: FileDrop paths are returned as given and win when present;
    /// virtual files from FileGroupDescriptorW are written to the temp folder and their temp paths
    /// returned. fehler holds the message of the first exception in the virtual branch.
    /// </summary>
    private static List<string> HoleDateipfadeAusDrop(IDataObject data, out string? fehler)
    {
        var paths = new List<string>();
        fehler = null;

        if (data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) paths.AddRange(files);
            return paths;
        }

        if (data.GetDataPresent("FileGroupDescriptorW"))
        {
            try
            {
                var fgdStream = data.GetData("FileGroupDescriptorW") as Stream;
                if (fgdStream == null) return paths;

                using var br = new BinaryReader(fgdStream);
                // Layout read here: a 4-byte item count, then fixed 592-byte records whose name
                // starts 72 bytes in and spans 520 bytes of UTF-16, so item 1's name starts at 4 +
                // 592 + 72 = 668.
                int anzahl = br.ReadInt32();
                var namen = new List<string>();
                for (int i = 0; i < anzahl; i++)
                {
                    br.BaseStream.Position = 4 + i * 592 + 72;
                    byte[] nameBytes = br.ReadBytes(520);
                    // Names are null-padded to the field size, so trailing nulls are trimmed.
                    string name = System.Text.Encoding.Unicode.GetString(nameBytes).TrimEnd('\0');
                    namen.Add(name);
                }

                // All names are read first; contents are then fetched by the same index, so names
                // and contents stay paired.
                for (int i = 0; i < namen.Count; i++)
                {
                    Stream? stream = HoleDateiInhalt(data, i);

                    if (stream != null)
                    {
                        // Only the last path part is kept and empty, dot and dot-dot names are
                        // skipped, so sub\a.txt becomes a.txt.
                        var dateiName = Path.GetFileName(namen[i]);
                        if (string.IsNullOrWhiteSpace(dateiName) || dateiName == "." || dateiName == "..") continue;
                        // Normalised the same way as the candidate below so the two directory
                        // strings can be compared.
                        var tempOrdner = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
                        var tempPfad = Path.GetFullPath(Path.Combine(tempOrdner, dateiName));
                        // The combined path must resolve directly inside the temp folder; any name
                        // landing elsewhere is skipped.
                        if (!string.Equals(Path.GetDirectoryName(tempPfad), tempOrdner, StringComparison.OrdinalIgnoreCase)) continue;
                        // File.Create overwrites an earlier temp file of the same name.
                        using var fs = File.Create(tempPfad);
                        stream.CopyTo(fs);
                        paths.Add(tempPfad);
                    }
                }
            }
            catch (Exception ex) { fehler = ex.Message; }
        }

        return paths;
    }

    /// <summary>
    /// The content of the virtual file at the given index. WPF's GetData only ever returns the
    /// first one, so the index is asked of the source's COM data object.
    /// </summary>
    private static Stream HoleDateiInhalt(IDataObject data, int index)
    {
        // Requests FileContents for exactly this index, letting the source answer with either a
        // stream or a global memory block.
        var format = new ComTypes.FORMATETC
        {
            cfFormat = (short)DataFormats.GetDataFormat("FileContents").Id,
            dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT,
            lindex = index,
            tymed = ComTypes.TYMED.TYMED_ISTREAM | ComTypes.TYMED.TYMED_HGLOBAL
        };
        ((ComTypes.IDataObject)data).GetData(ref format, out var medium);
        try
        {
            byte[] inhalt;
            // Memory block: GlobalSize sets the buffer length and the bytes are copied out while
            // the block is locked.
            if (medium.tymed == ComTypes.TYMED.TYMED_HGLOBAL)
            {
                inhalt = new byte[(int)GlobalSize(medium.unionmember)];
                Marshal.Copy(GlobalLock(medium.unionmember), inhalt, 0, inhalt.Length);
                GlobalUnlock(medium.unionmember);
            }
            else
            {
                // Stream: Stat supplies the size without the name, then one Read fills the buffer.
                var stream = (ComTypes.IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                stream.Stat(out var info, 1); // STATFLAG_NONAME
                inhalt = new byte[info.cbSize];
                stream.Read(inhalt, inhalt.Length, IntPtr.Zero);
            }
            // Contents are copied into managed memory so the medium can be released before the
            // caller reads.
            return new MemoryStream(inhalt);
        }
        finally
        {
            // GetData hands the medium to the caller, so it is released here whether copying
            // succeeded or threw.
            ReleaseStgMedium(ref medium);
        }
    }

    /// <summary>
    /// Lock, unlock and size of the global memory block returned for FileContents.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalSize(IntPtr hMem);

    /// <summary>
    /// Frees the storage medium obtained from the COM GetData call.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM pmedium);

    // ── Kontextmenü / Tastatur ──

    private void ZeileBorder_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Items whose header starts with Verzeichnis show only on folder rows, every other item
        // only on file rows, and separators only on file rows.
        if (sender is not Border border) return;
        if (border.DataContext is not DateiEintrag eintrag) return;
        var ctx = border.ContextMenu;
        if (ctx == null) return;

        foreach (var item in ctx.Items)
        {
            if (item is MenuItem mi)
            {
                var istOrdnerMenu = mi.Header?.ToString()?.StartsWith("Verzeichnis") ?? false;
                var istDateiMenu = !istOrdnerMenu;
                mi.Visibility = eintrag.IstOrdner
                    ? (istOrdnerMenu ? Visibility.Visible : Visibility.Collapsed)
                    : (istDateiMenu ? Visibility.Visible : Visibility.Collapsed);
            }
            else if (item is Separator sep)
            {
                sep.Visibility = eintrag.IstOrdner ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        Focus();
    }

    private void OrdnerIndexieren_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.Parent is not ContextMenu ctxMenu) return;
        if (ctxMenu.PlacementTarget is not Border border) return;
        if (border.DataContext is not DateiEintrag eintrag) return;
        if (!eintrag.IstOrdner) return;

        // Any Tag other than the string True means false.
        var zusammenfassen = (mi.Tag as string) == "True";
        VerzeichnisIndexieren?.Invoke(this, (eintrag.VollPfad, zusammenfassen));
    }

    private void DateiUmbenennen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.Parent is not ContextMenu ctxMenu) return;
        if (ctxMenu.PlacementTarget is not Border border) return;
        if (border.DataContext is not DateiEintrag eintrag) return;
        // Folders are not renamed.
        if (eintrag.IstOrdner) return;

        UmbenennenDialog(eintrag);
    }

    private void DateiKopieren_Click(object sender, RoutedEventArgs e)
    {
        // The right-clicked row, not the selected one, as for renaming.
        if ((sender as MenuItem)?.Parent is not ContextMenu { PlacementTarget: Border { DataContext: DateiEintrag eintrag } }) return;
        if (eintrag.IstOrdner) return;
        KopiereInZwischenablage(eintrag);
    }

    private void DateiLoeschen_Click(object sender, RoutedEventArgs e)
    {
        // Same right-clicked-row lookup as copying; folder rows are ignored.
        if ((sender as MenuItem)?.Parent is not ContextMenu { PlacementTarget: Border { DataContext: DateiEintrag eintrag } }) return;
        if (eintrag.IstOrdner) return;
        LoescheDatei(eintrag);
    }

    private void ExplorerPanel_KeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts act on the bold row, not a right-clicked one, and do nothing when no file is
        // bolded.
        if (_ausgewaehlt == null || _ausgewaehlt.IstOrdner) return;

        // F2 = Umbenennen
        if (e.Key == Key.F2)
        {
            UmbenennenDialog(_ausgewaehlt);
            e.Handled = true;
            return;
        }

        // Ctrl+C = Kopieren
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            KopiereInZwischenablage(_ausgewaehlt);
            e.Handled = true;
            return;
        }

        // Entf = Löschen
        if (e.Key == Key.Delete)
        {
            LoescheDatei(_ausgewaehlt);
            e.Handled = true;
        }
    }

    private void KopiereInZwischenablage(DateiEintrag eintrag)
    {
        try
        {
            // One path placed as a file drop list, so it can be pasted as a file elsewhere.
            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { eintrag.VollPfad });
            StatusTextBlock.Text = $"'{eintrag.Name}' kopiert ✓";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Fehler: {ex.Message}";
        }
    }

    private void LoescheDatei(DateiEintrag eintrag)
    {
        // Nothing is deleted unless the user answers Yes.
        var result = MessageBox.Show(
            $"'{eintrag.Name}' in den Papierkorb verschieben?",
            "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // Sends the file to the recycle bin, showing only error dialogs; a failure throws, and
            // the row then stays in the list.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                eintrag.VollPfad,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

            // The row is removed directly instead of reloading the folder.
            _eintraege.Remove(eintrag);
            if (_ausgewaehlt == eintrag)
                _ausgewaehlt = null;
            StatusTextBlock.Text = $"'{eintrag.Name}' gelöscht · {_eintraege.Count} Objekte";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Fehler: {ex.Message}";
        }
    }

    /// <summary>
    /// Lets the user edit only the base name in a modal window; the old extension is always
    /// appended, so typing b.txt for a.pdf gives b.txt.pdf.
    /// </summary>
    private void UmbenennenDialog(DateiEintrag eintrag)
    {
        var altName = Path.GetFileNameWithoutExtension(eintrag.Name);
        var ext = Path.GetExtension(eintrag.Name);

        var dialog = new Window
        {
            Title = "Umbenennen",
            Width = 400, Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
        };

        var textBox = new TextBox
        {
            Text = altName,
            Margin = new Thickness(16, 16, 16, 8),
            FontSize = 13,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        var okButton = new Button
        {
            Content = "Umbenennen",
            Width = 110, Height = 30,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var cancelButton = new Button
        {
            Content = "Abbrechen",
            Width = 90, Height = 30
        };

        // Setting DialogResult closes the window and becomes the return value of ShowDialog.
        okButton.Click += (s, e) => { dialog.DialogResult = true; };
        cancelButton.Click += (s, e) => { dialog.DialogResult = false; };

        textBox.KeyDown += (s, e) =>
        {
            // Enter confirms and Escape cancels from inside the text box.
            if (e.Key == Key.Enter) { dialog.DialogResult = true; e.Handled = true; }
            if (e.Key == Key.Escape) { dialog.DialogResult = false; e.Handled = true; }
        };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 16, 12)
        };
        btnPanel.Children.Add(okButton);
        btnPanel.Children.Add(cancelButton);

        var stack = new StackPanel();
        stack.Children.Add(textBox);
        stack.Children.Add(btnPanel);
        dialog.Content = stack;

        // The old name is preselected so typing replaces it.
        textBox.SelectAll();
        textBox.Focus();

        // Cancel, Escape or closing the window all leave the file unchanged.
        if (dialog.ShowDialog() != true) return;

        var neuerName = textBox.Text.Trim();
        // Empty or unchanged names end silently.
        if (string.IsNullOrEmpty(neuerName) || neuerName == altName) return;

        // Rejects characters the file system forbids in names, including separators.
        if (neuerName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show("Ungültige Zeichen im Dateinamen.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var neuDateiname = neuerName + ext;
        // Built in the listed folder, where the entry lives since rows come from that folder.
        var neuerPfad = Path.Combine(_aktuellerPfad, neuDateiname);
        // An existing target is refused rather than overwritten.
        if (File.Exists(neuerPfad))
        {
            MessageBox.Show($"'{neuDateiname}' existiert bereits.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            File.Move(eintrag.VollPfad, neuerPfad);
            // Updated in place without reloading, so the list keeps its old order until the next
            // load.
            eintrag.VollPfad = neuerPfad;
            eintrag.Name = neuDateiname;
            StatusTextBlock.Text = $"Umbenannt zu '{neuDateiname}' ✓";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Fehler: {ex.Message}";
        }
    }

    // ── Shell-Icon Helpers (mit Cache) ──

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Laid out to match the shell's file info structure, with 260- and 80-character string
    /// buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    private const uint SHGFI_ICON        = 0x0000_0100;
    private const uint SHGFI_SMALLICON   = 0x0000_0001;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x0000_0010;
    private const uint FILE_ATTRIBUTE_NORMAL   = 0x0000_0080;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x0000_0010;

    /// <summary>
    /// Keyed by lower-case extension, with extensionless files sharing .bin; a cache hit skips the
    /// shell. SHGFI_USEFILEATTRIBUTES makes the shell pick the icon from the name and attributes,
    /// not the file on disk.
    /// </summary>
    private static ImageSource HoleDateiIcon(string pfad)
    {
        var ext = Path.GetExtension(pfad).ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) ext = ".bin";

        if (_iconCache.TryGetValue(ext, out var cached))
            return cached;

        try
        {
            var shfi = new SHFILEINFO();
            SHGetFileInfo(pfad, FILE_ATTRIBUTE_NORMAL, ref shfi,
                (uint)Marshal.SizeOf(shfi), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);

            if (shfi.hIcon != IntPtr.Zero)
            {
                // The bitmap is created and frozen before DestroyIcon releases the native handle;
                // freezing lets one cached image serve every row and panel.
                var icon = System.Drawing.Icon.FromHandle(shfi.hIcon);
                var bitmap = IconZuImageSource(icon);
                bitmap.Freeze();
                DestroyIcon(shfi.hIcon);
                _iconCache[ext] = bitmap;
                return bitmap;
            }
        }
        catch { }

        // On failure the blank placeholder is returned uncached, so the shell is asked again next
        // time.
        return HoleGenerischesDateiIcon();
    }

    private static ImageSource HoleOrdnerIcon()
    {
        if (_ordnerIcon != null) return _ordnerIcon;

        try
        {
            var shfi = new SHFILEINFO();
            // A dummy name with the directory attribute yields the generic folder icon, cached
            // once for all panels.
            SHGetFileInfo("folder", FILE_ATTRIBUTE_DIRECTORY, ref shfi,
                (uint)Marshal.SizeOf(shfi), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);

            if (shfi.hIcon != IntPtr.Zero)
            {
                var icon = System.Drawing.Icon.FromHandle(shfi.hIcon);
                _ordnerIcon = IconZuImageSource(icon);
                _ordnerIcon.Freeze();
                DestroyIcon(shfi.hIcon);
                return _ordnerIcon;
            }
        }
        catch { }

        // Folders share the blank placeholder when the shell lookup fails.
        return HoleGenerischesDateiIcon();
    }

    private static BitmapSource IconZuImageSource(System.Drawing.Icon icon)
    {
        // Int32Rect.Empty converts the whole icon.
        return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
            icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }

    private static ImageSource HoleGenerischesDateiIcon()
    {
        // Fresh blank 16 by 16 bitmap on each call, frozen like the shell icons.
        var bmp = new WriteableBitmap(16, 16, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null);
        bmp.Freeze();
        return bmp;
    }
}
