using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LorroNia.Capture;
using LorroNia.Infrastructure;
using LorroNia.Library;
using Microsoft.Win32;

namespace LorroNia.Editor;

/// <summary>
/// The editor for one capture: the picture with its redactions and annotations on a canvas, a tool
/// picker, the style of the tool in hand or of the selected shape, and the commands of
/// <see cref="EditorController"/>. Commits are saved into the library shortly after they are made,
/// and at once when the window closes, so it closes without asking to save.
/// </summary>
public sealed class EditorWindow : Window
{
    /// <summary>
    /// How near the pointer must be to grab a handle or a shape. The canvas shows one capture pixel
    /// per unit, so 6 units on screen are 6 capture pixels.
    /// </summary>
    private const double Tolerance = 6;

    private const double HandleSize = 8;

    private static readonly string[] Swatches = ["#FF3B30", "#FF9500", "#FFD60A", "#34C759", "#007AFF", "#AF52DE", "#000000", "#FFFFFF"];
    private static readonly Brush Dimming = Frozen(new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
    private static readonly Pen HandlePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF)), 1));
    private static readonly Pen DashPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF)), 1) { DashStyle = DashStyles.Dash });

    private readonly BitmapSource _bitmap;
    private readonly LibraryStore _library;
    private readonly Func<EditorTool, ToolStyle> _styleFor;
    private readonly Action<EditorTool, ToolStyle> _saveToolStyle;
    private readonly Func<string> _saveFolder;
    private readonly EditorController _controller;
    private LibraryItem _item;

    /// <summary>
    /// Saves the edits 600 ms after the last commit: typing commits once a key and a slider once a
    /// tick, and each save renders the whole picture and its thumbnail.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };

    private readonly View _view;
    private readonly Grid _surface = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

    /// <summary>
    /// The canvas the view shows, in capture pixels. It follows the state only between gestures:
    /// an arrow dragged past the left edge grows the canvas leftwards, and moving the view under
    /// the pointer meanwhile would move the pointer's capture point and grow it again.
    /// </summary>
    private PixelRect _shown;

    /// <summary>The last redactions burned in for the view, and the picture they gave.</summary>
    private (List<RedactShape> Redactions, BitmapSource Picture)? _preview;

    private TextBox? _textBox;
    private int _textId;

    /// <summary>Set while the style controls are filled from code, so they don't apply what they show.</summary>
    private bool _showing;

    /// <summary>Set while a style change is applied, so the Changed it raises doesn't refill the controls.</summary>
    private bool _applying;

    private readonly Button _undo = new() { Content = "Undo" };
    private readonly Button _redo = new() { Content = "Redo" };
    private readonly Button _delete = new() { Content = "Delete" };
    private readonly TextBlock _status = new() { Margin = new Thickness(6, 2, 6, 2) };

    private readonly Border _currentColor = new() { Width = 20, Height = 20, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 4, 0) };
    private readonly StackPanel _colorRow = Row();
    private readonly StackPanel _thicknessRow, _headRow, _opacityRow, _fontRow, _stepRow, _blockRow;
    private readonly Slider _thickness, _head, _opacity, _font, _step, _block;
    private readonly TextBlock _opacityLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
    private readonly CheckBox _rounded = new() { Content = "Rounded corners", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly CheckBox _bold = new() { Content = "Bold", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly StackPanel _backgroundRow = Row();
    private readonly StackPanel _redactRow = Row();
    private readonly RadioButton _pixelate = new() { Content = "Pixelate", GroupName = "RedactMode", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly RadioButton _solid = new() { Content = "Solid", GroupName = "RedactMode", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly StackPanel _cropRow = Row();

    public EditorWindow(LibraryItem item, BitmapSource bitmap, LibraryStore library,
        Func<EditorTool, ToolStyle> styleFor, Action<EditorTool, ToolStyle> saveToolStyle, Func<string> saveFolder)
    {
        _item = item;
        _bitmap = bitmap;
        _library = library;
        _styleFor = styleFor;
        _saveToolStyle = saveToolStyle;
        _saveFolder = saveFolder;
        _controller = new EditorController(item.Info.ToState(), styleFor, bitmap.PixelWidth, bitmap.PixelHeight);
        _shown = _controller.State.CanvasBounds(bitmap.PixelWidth, bitmap.PixelHeight);

        Title = $"LorroNia - {item.Info.CreatedAt.LocalDateTime:g}";
        Width = 1000;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The style rows, each shown only for the tools it applies to.
        foreach (var color in Swatches)
            _colorRow.Children.Add(Swatch(color, () => ApplyStyle(s => s with { Color = color }, s => s with { Color = color }, "color")));
        _colorRow.Children.Insert(0, _currentColor);
        _colorRow.Children.Insert(0, Label("Colour"));

        (_thicknessRow, _thickness) = LabelledSlider("Thickness", 1, 20, 1, v =>
            ApplyStyle(s => s with { Thickness = v }, s => s switch
            {
                RectShape r => r with { Thickness = v },
                ArrowShape a => a with { Thickness = v },
                _ => s,
            }, "thickness"));
        (_headRow, _head) = LabelledSlider("Head", 6, 60, 1, v =>
            ApplyStyle(s => s with { HeadSize = v }, s => s is ArrowShape a ? a with { HeadSize = v } : s, "head"));
        (_opacityRow, _opacity) = LabelledSlider("", 0.05, 1, 0.05, SetOpacity);
        _opacityRow.Children[0] = _opacityLabel;
        (_fontRow, _font) = LabelledSlider("Size", 8, 96, 1, v =>
            ApplyStyle(s => s with { FontSize = v }, s => s is TextShape t ? t with { FontSize = v } : s, "font"));
        (_stepRow, _step) = LabelledSlider("Size", 16, 96, 1, v =>
            ApplyStyle(s => s with { StepSize = v }, s => s is StepShape p ? p with { Size = v } : s, "step"));
        (_blockRow, _block) = LabelledSlider("Block size", 2, 40, 1, v =>
            ApplyStyle(s => s with { BlockSize = (int)v }, s => s is RedactShape r ? r with { BlockSize = (int)v } : s, "block"));

        _rounded.Click += (_, _) =>
        {
            var rounded = _rounded.IsChecked == true;
            // A rounded rectangle takes its radius from the tool's style, as a new one would.
            var radius = StyleTool is { } tool ? _styleFor(tool).CornerRadius : 0;
            ApplyStyle(s => s with { Rounded = rounded }, s => s is RectShape r ? r with { CornerRadius = rounded ? radius : 0 } : s, "rounded");
        };
        _bold.Click += (_, _) =>
        {
            var bold = _bold.IsChecked == true;
            ApplyStyle(s => s with { Bold = bold }, s => s is TextShape t ? t with { Bold = bold } : s, "bold");
        };

        _backgroundRow.Children.Add(Label("Background"));
        _backgroundRow.Children.Add(Command("None", () => SetTextBackground(null)));
        foreach (var color in Swatches)
            _backgroundRow.Children.Add(Swatch(color, () => SetTextBackground(color)));

        _pixelate.Checked += (_, _) => SetRedactMode(RedactMode.Pixelate);
        _solid.Checked += (_, _) => SetRedactMode(RedactMode.Solid);
        _redactRow.Children.Add(_pixelate);
        _redactRow.Children.Add(_solid);

        _cropRow.Children.Add(Command("Apply crop", _controller.ApplyCrop));
        _cropRow.Children.Add(Command("Cancel", _controller.CancelCrop));
        _cropRow.Children.Add(Command("Whole picture", _controller.ResetCropDraft));

        var style = new WrapPanel { Margin = new Thickness(4, 0, 4, 4) };
        foreach (var row in new UIElement[] { _colorRow, _thicknessRow, _headRow, _opacityRow, _rounded, _fontRow, _bold, _backgroundRow, _stepRow, _redactRow, _blockRow, _cropRow })
            style.Children.Add(row);

        // The tool picker and the commands.
        var tools = new WrapPanel { Margin = new Thickness(4) };
        foreach (var tool in Enum.GetValues<EditorTool>())
        {
            var pick = new RadioButton { Content = tool.ToString(), GroupName = "Tool", IsChecked = tool == _controller.Tool, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            pick.Checked += (_, _) => _controller.Tool = tool;
            tools.Children.Add(pick);
        }
        _undo.Click += (_, _) => _controller.Undo();
        _redo.Click += (_, _) => _controller.Redo();
        _delete.Click += (_, _) => _controller.DeleteSelected();
        foreach (var button in new[] { _undo, _redo, _delete })
        {
            button.Margin = new Thickness(0, 0, 4, 0);
            tools.Children.Add(button);
        }
        tools.Children.Add(Command("Resize…", Resize));
        tools.Children.Add(Command("Copy", Copy));
        tools.Children.Add(Command("Save", Save));
        tools.Children.Add(Command("Save as…", SaveAs));

        _view = new View(this);
        _surface.Children.Add(_view);
        var scroller = new ScrollViewer
        {
            Content = _surface,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.DimGray,
        };

        var layout = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(style, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        layout.Children.Add(tools);
        layout.Children.Add(style);
        layout.Children.Add(_status);
        layout.Children.Add(scroller);
        Content = layout;

        _controller.Changed += OnChanged;
        _controller.Committed += OnCommitted;
        _controller.TextEditRequested += EditText;
        _saveTimer.Tick += (_, _) => SavePendingEdits();
        // Text still open when the window closes is finished like any other, so an empty one is
        // not left in the library; then the edits still waiting are saved.
        Closing += (_, _) =>
        {
            FinishText();
            SavePendingEdits();
        };

        UpdateCommands();
        ShowStyle();
    }

    private int ImageWidth => _bitmap.PixelWidth;
    private int ImageHeight => _bitmap.PixelHeight;

    // -- Model --------------------------------------------------------

    private void OnChanged()
    {
        if (!_controller.IsBusy)
        {
            var canvas = _controller.State.CanvasBounds(ImageWidth, ImageHeight);
            if (canvas != _shown)
            {
                _shown = canvas;
                _view.InvalidateMeasure();
            }
        }
        _view.InvalidateVisual();
        PlaceTextBox();
        UpdateCommands();
        if (!_applying) ShowStyle();
    }

    private void OnCommitted()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Saves the edits waiting into the capture's info file, which renews its History thumbnail
    /// too. A failure is reported and the edit kept: the next commit saves everything again.
    /// </summary>
    private void SavePendingEdits()
    {
        if (!_saveTimer.IsEnabled) return;
        _saveTimer.Stop();
        try
        {
            _item = _library.SaveEdits(_item, _controller.CommittedState);
        }
        catch (Exception ex)
        {
            Log.Error("Editor: saving the edits of " + _item.Id + " failed", ex);
            _status.Text = "Couldn't save the edits to History. Details are in the log folder.";
        }
    }

    private void UpdateCommands()
    {
        _undo.IsEnabled = _controller.CanUndo;
        _redo.IsEnabled = _controller.CanRedo;
        _delete.IsEnabled = _controller.Selected is not null;
    }

    // -- Style --------------------------------------------------------

    /// <summary>The tool whose style the controls show: the selected shape's, else the tool in hand.</summary>
    private EditorTool? StyleTool => _controller.Selected is { } shape ? EditorController.ToolFor(shape)
        : _controller.Tool is EditorTool.Select or EditorTool.Crop ? null
        : _controller.Tool;

    private void ShowStyle()
    {
        var tool = StyleTool;
        var style = tool is { } t ? StyleOf(_controller.Selected, _styleFor(t)) : new ToolStyle();

        ShowIf(_colorRow, tool is EditorTool.Outline or EditorTool.Highlight or EditorTool.Arrow or EditorTool.Text or EditorTool.Step);
        ShowIf(_thicknessRow, tool is EditorTool.Outline or EditorTool.Arrow);
        ShowIf(_headRow, tool is EditorTool.Arrow);
        ShowIf(_opacityRow, tool is EditorTool.Highlight or EditorTool.Spotlight);
        ShowIf(_rounded, tool is EditorTool.Outline or EditorTool.Highlight or EditorTool.Spotlight);
        ShowIf(_fontRow, tool is EditorTool.Text);
        ShowIf(_bold, tool is EditorTool.Text);
        ShowIf(_backgroundRow, tool is EditorTool.Text);
        ShowIf(_stepRow, tool is EditorTool.Step);
        ShowIf(_redactRow, tool is EditorTool.Redact);
        ShowIf(_blockRow, tool is EditorTool.Redact);
        ShowIf(_cropRow, _controller.Tool == EditorTool.Crop);

        _showing = true;
        _currentColor.Background = AnnotationRenderer.BrushOf(style.Color);
        _thickness.Value = style.Thickness;
        _head.Value = style.HeadSize;
        _opacityLabel.Text = tool == EditorTool.Spotlight ? "Dimming" : "Opacity";
        _opacity.Value = style.Opacity;
        _rounded.IsChecked = style.Rounded;
        _font.Value = style.FontSize;
        _bold.IsChecked = style.Bold;
        _step.Value = style.StepSize;
        _block.Value = style.BlockSize;
        _pixelate.IsChecked = style.RedactMode == RedactMode.Pixelate;
        _solid.IsChecked = style.RedactMode == RedactMode.Solid;
        _showing = false;
    }

    /// <summary>The tool's style as the selected shape wears it, so the controls show that shape.</summary>
    private static ToolStyle StyleOf(Shape? shape, ToolStyle style) => shape switch
    {
        RectShape r => style with { Color = r.Color, Thickness = r.Thickness, Opacity = r.Opacity, Rounded = r.CornerRadius > 0 },
        ArrowShape a => style with { Color = a.Color, Thickness = a.Thickness, HeadSize = a.HeadSize },
        TextShape t => style with { Color = t.Color, FontSize = t.FontSize, Bold = t.Bold, TextBackground = t.Background },
        StepShape s => style with { Color = s.Color, StepSize = s.Size },
        RedactShape r => style with { RedactMode = r.Mode, BlockSize = r.BlockSize },
        _ => style,
    };

    /// <summary>
    /// Saves the change into the style of the tool the controls show, and makes it on the selected
    /// shape too, so the next shape drawn looks like the last one changed. A slider sends a change
    /// on every tick; the controller merges a run of them into one undo step by the key.
    /// </summary>
    private void ApplyStyle(Func<ToolStyle, ToolStyle> restyle, Func<Shape, Shape> reshape, string key)
    {
        if (_showing || StyleTool is not { } tool) return;
        _applying = true;
        try
        {
            _saveToolStyle(tool, restyle(_styleFor(tool)));
            if (_controller.Selected is not null) _controller.UpdateSelected(reshape, key);
        }
        finally { _applying = false; }
        _currentColor.Background = AnnotationRenderer.BrushOf(_styleFor(tool).Color);
    }

    /// <summary>
    /// All spotlights share one dimming, so the spotlight's slider sets it on every one of them at
    /// once, and never through one selected spotlight, which would split the dimming in two.
    /// </summary>
    private void SetOpacity(double value)
    {
        if (_showing) return;
        if (StyleTool != EditorTool.Spotlight)
        {
            ApplyStyle(s => s with { Opacity = value }, s => s is RectShape r ? r with { Opacity = value } : s, "opacity");
            return;
        }
        _applying = true;
        try
        {
            _saveToolStyle(EditorTool.Spotlight, _styleFor(EditorTool.Spotlight) with { Opacity = value });
            _controller.SetSpotlightDim(value);
        }
        finally { _applying = false; }
    }

    private void SetTextBackground(string? color) =>
        ApplyStyle(s => s with { TextBackground = color }, s => s is TextShape t ? t with { Background = color } : s, "background");

    private void SetRedactMode(RedactMode mode) =>
        ApplyStyle(s => s with { RedactMode = mode }, s => s is RedactShape r ? r with { Mode = mode } : s, "mode");

    // -- Text ---------------------------------------------------------

    /// <summary>
    /// Opens the text for typing in a box laid over it. The view leaves that text out while the
    /// box is open, so it is not seen twice.
    /// </summary>
    private void EditText(int id)
    {
        if (_textBox is not null && _textId == id) return;
        FinishText();
        if (_controller.State.Find(id) is not TextShape text) return;

        var box = new TextBox
        {
            Text = text.Text,
            AcceptsReturn = true,
            MinWidth = 40,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            FontFamily = new FontFamily("Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _textBox = box;
        _textId = id;
        box.TextChanged += (_, _) => _controller.UpdateText(id, box.Text);
        // Enter confirms and Esc cancels; Shift+Enter starts a new line. Both end the edit the same
        // way: what was typed is already in the history, and FinishText drops an empty text.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Escape or Key.Enter) || e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift) return;
            e.Handled = true;
            FinishText();
            _view.Focus();
        };
        box.LostKeyboardFocus += (_, _) => FinishText();
        box.Loaded += (_, _) =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        };
        _surface.Children.Add(box);
        PlaceTextBox();
        _view.InvalidateVisual();
    }

    private void FinishText()
    {
        if (_textBox is not { } box) return;
        // Cleared first: removing the box takes its focus, which calls back here.
        _textBox = null;
        _surface.Children.Remove(box);
        _controller.FinishText(_textId);
    }

    /// <summary>Keeps the box over its text, in the text's current look, as the canvas or the style change.</summary>
    private void PlaceTextBox()
    {
        if (_textBox is not { } box || _controller.State.Find(_textId) is not TextShape text) return;
        // The box's border and the caret's own margin sit before the first letter.
        box.Margin = new Thickness(text.Position.X - _shown.X - 3, text.Position.Y - _shown.Y - 1, 0, 0);
        box.FontSize = Math.Max(1, text.FontSize);
        box.FontWeight = text.Bold ? FontWeights.Bold : FontWeights.Normal;
        box.Foreground = AnnotationRenderer.BrushOf(text.Color);
        box.Background = text.Background is { } background ? AnnotationRenderer.BrushOf(background) : Brushes.Transparent;
    }

    // -- Commands -----------------------------------------------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Keys typed into the text box are text.
        if (e.Handled || e.OriginalSource is TextBox) return;
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        switch (e.Key)
        {
            case Key.Escape when _controller.IsBusy:
                _controller.CancelGesture();
                _view.ReleaseMouseCapture();
                break;
            case Key.Escape when _controller.Tool == EditorTool.Crop:
                _controller.CancelCrop();
                break;
            case Key.Escape:
                _controller.Deselect();
                break;
            case Key.Enter when _controller.Tool == EditorTool.Crop:
                _controller.ApplyCrop();
                break;
            case Key.Delete:
                _controller.DeleteSelected();
                break;
            case Key.Z when ctrl:
                _controller.Undo();
                break;
            case Key.Y when ctrl:
                _controller.Redo();
                break;
            case Key.C when ctrl:
                Copy();
                break;
            case Key.S when ctrl:
                Save();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The size before scaling is the crop's, or the whole canvas's, which is what the saved image
    /// is before the scale applies.
    /// </summary>
    private void Resize()
    {
        var state = _controller.CommittedState;
        var size = state.Crop ?? state.CanvasBounds(ImageWidth, ImageHeight);
        var dialog = new ResizeDialog(size.Width, size.Height, state.Scale) { Owner = this };
        if (dialog.ShowDialog() == true) _controller.SetScale(dialog.Scale);
    }

    private BitmapSource Flattened() => Flattener.Render(_bitmap, _controller.CommittedState);

    private void Copy()
    {
        try
        {
            var image = CapturedImage.FromBitmap(Flattened());
            // A false result means another app holds the clipboard; trying again usually works.
            _status.Text = ClipboardImage.Set(image)
                ? $"Copied {image.Width} × {image.Height} to the clipboard"
                : "Another app is holding the clipboard. Try again.";
        }
        catch (Exception ex)
        {
            Log.Error("Editor: copy failed for " + _item.Id, ex);
            _status.Text = "Couldn't copy the picture. Details are in the log folder.";
        }
    }

    /// <summary>
    /// Saves into the save folder, named like every other saved capture. The library renders the
    /// edits it holds, which are this window's once the edits still waiting are saved into it.
    /// </summary>
    private void Save()
    {
        SavePendingEdits();
        var folder = _saveFolder();
        try
        {
            var path = _library.Export(_item, folder);
            Log.Info("Editor: saved " + path);
            _status.Text = "Saved " + Path.GetFileName(path) + " to " + folder;
        }
        catch (Exception ex)
        {
            Log.Error("Editor: saving to " + folder + " failed", ex);
            MessageBox.Show(this, "LorroNia couldn't save to " + folder + ".\n\n" + ex.Message, "LorroNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveAs()
    {
        var folder = _saveFolder();
        var dialog = new SaveFileDialog
        {
            Title = "Save the picture as",
            Filter = "PNG image|*.png",
            DefaultExt = ".png",
            InitialDirectory = folder,
            FileName = FileNaming.Preview(folder, _library.NamePattern(), _item.Info.CreatedAt),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(dialog.FileName, CapturedImage.FromBitmap(Flattened()).ToPng());
            Log.Info("Editor: saved " + dialog.FileName);
            _status.Text = "Saved " + dialog.FileName;
        }
        catch (Exception ex)
        {
            Log.Error("Editor: saving " + dialog.FileName + " failed", ex);
            MessageBox.Show(this, "LorroNia couldn't save " + dialog.FileName + ".\n\n" + ex.Message, "LorroNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // -- View ---------------------------------------------------------

    /// <summary>The capture with the state's redactions burned in, made anew only when they change.</summary>
    private BitmapSource Picture(EditorState state)
    {
        var redactions = state.Shapes.OfType<RedactShape>().ToList();
        if (redactions.Count == 0) return _bitmap;
        if (_preview is { } cached && cached.Redactions.SequenceEqual(redactions)) return cached.Picture;
        var picture = Flattener.BurnInRedactions(_bitmap, redactions);
        _preview = (redactions, picture);
        return picture;
    }

    /// <summary>
    /// The picture as it will be saved, uncropped: the capture with its redactions burned in, the
    /// annotations over it, then the crop and the selection's handles.
    /// </summary>
    private void Render(DrawingContext dc)
    {
        var state = _controller.State;
        var canvas = state.CanvasBounds(ImageWidth, ImageHeight);
        dc.PushTransform(new TranslateTransform(-_shown.X, -_shown.Y));
        // The paper shows where annotations reach past the capture, as it does in the saved image.
        dc.DrawRectangle(Brushes.White, null, RectOf(canvas));
        dc.DrawImage(Picture(state), new Rect(0, 0, ImageWidth, ImageHeight));
        AnnotationRenderer.Draw(dc, _textBox is null ? state : state.Remove(_textId), canvas, ImageWidth, ImageHeight);

        // The crop draft is only the crop while the crop tool is in hand; otherwise the crop
        // shown is the committed one.
        if (_controller.Tool == EditorTool.Crop && _controller.CropDraft is { } draft)
        {
            var area = new Rect(draft.X, draft.Y, draft.Width, draft.Height);
            DimOutside(dc, canvas, area);
            dc.DrawRectangle(null, DashPen, area);
            DrawHandles(dc, EditorController.BoxHandles(draft));
        }
        else
        {
            if (state.Crop is { } crop) DimOutside(dc, canvas, RectOf(crop));
            if (_controller.Selected is { } selected)
            {
                var b = selected.Bounds;
                dc.DrawRectangle(null, DashPen, new Rect(b.X, b.Y, b.Width, b.Height));
                DrawHandles(dc, EditorController.Handles(selected));
            }
        }
        dc.Pop();
    }

    private static void DimOutside(DrawingContext dc, PixelRect canvas, Rect area) =>
        dc.DrawGeometry(Dimming, null, Geometry.Combine(new RectangleGeometry(RectOf(canvas)), new RectangleGeometry(area), GeometryCombineMode.Exclude, null));

    private static void DrawHandles(DrawingContext dc, IEnumerable<(ShapeHandle, Pt)> handles)
    {
        foreach (var (_, at) in handles)
            dc.DrawRectangle(Brushes.White, HandlePen, new Rect(at.X - HandleSize / 2, at.Y - HandleSize / 2, HandleSize, HandleSize));
    }

    private Pt ToCapture(MouseEventArgs e)
    {
        var p = e.GetPosition(_view);
        return new Pt(p.X + _shown.X, p.Y + _shown.Y);
    }

    private static bool Constrain => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    private void PressCanvas(MouseButtonEventArgs e)
    {
        // Focus leaves an open text box, which finishes it, before the press acts.
        _view.Focus();
        var p = ToCapture(e);
        if (e.ClickCount == 2 && _controller.EditTextAt(p, Tolerance)) return;
        _view.CaptureMouse();
        _controller.PointerDown(p, Tolerance);
    }

    private void MoveOverCanvas(MouseEventArgs e)
    {
        var p = ToCapture(e);
        if (_controller.IsBusy) _controller.PointerMove(p, Constrain);
        _view.Cursor = CursorOf(_controller.CursorAt(p, Tolerance));
    }

    private void ReleaseCanvas(MouseButtonEventArgs e)
    {
        if (!_view.IsMouseCaptured) return;
        // The release goes to the controller before the capture is let go, since losing the
        // capture cancels a gesture still in flight.
        _controller.PointerUp(ToCapture(e), Constrain, Tolerance);
        _view.ReleaseMouseCapture();
    }

    private static Cursor CursorOf(EditorCursor cursor) => cursor switch
    {
        EditorCursor.Cross => Cursors.Cross,
        EditorCursor.Move => Cursors.SizeAll,
        EditorCursor.SizeNWSE => Cursors.SizeNWSE,
        EditorCursor.SizeNESW => Cursors.SizeNESW,
        EditorCursor.SizeWE => Cursors.SizeWE,
        EditorCursor.SizeNS => Cursors.SizeNS,
        EditorCursor.IBeam => Cursors.IBeam,
        _ => Cursors.Arrow,
    };

    /// <summary>The canvas, one capture pixel per unit; it draws and takes the pointer for the window.</summary>
    private sealed class View : FrameworkElement
    {
        private readonly EditorWindow _owner;

        public View(EditorWindow owner)
        {
            _owner = owner;
            Focusable = true;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            MouseLeftButtonDown += (_, e) => { _owner.PressCanvas(e); e.Handled = true; };
            MouseMove += (_, e) => _owner.MoveOverCanvas(e);
            MouseLeftButtonUp += (_, e) => _owner.ReleaseCanvas(e);
            LostMouseCapture += (_, _) =>
            {
                if (_owner._controller.IsBusy) _owner._controller.CancelGesture();
            };
        }

        protected override Size MeasureOverride(Size availableSize) => new(_owner._shown.Width, _owner._shown.Height);

        protected override void OnRender(DrawingContext dc) => _owner.Render(dc);
    }

    // -- Building blocks ----------------------------------------------

    private static Rect RectOf(PixelRect r) => new(r.X, r.Y, r.Width, r.Height);

    private static void ShowIf(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };

    private static TextBlock Label(string text) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };

    private static Button Command(string text, Action click)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
        button.Click += (_, _) => click();
        return button;
    }

    private static Button Swatch(string color, Action click)
    {
        var button = new Button { Width = 20, Height = 20, Margin = new Thickness(0, 0, 2, 0), Background = AnnotationRenderer.BrushOf(color), ToolTip = color };
        button.Click += (_, _) => click();
        return button;
    }

    private static (StackPanel, Slider) LabelledSlider(string label, double min, double max, double step, Action<double> changed)
    {
        var slider = new Slider { Minimum = min, Maximum = max, TickFrequency = step, IsSnapToTickEnabled = true, Width = 110, VerticalAlignment = VerticalAlignment.Center };
        slider.ValueChanged += (_, e) => changed(e.NewValue);
        var row = Row();
        row.Children.Add(Label(label));
        row.Children.Add(slider);
        return (row, slider);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
