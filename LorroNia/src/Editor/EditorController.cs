using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace LorroNia.Editor;

/* The mouse and keyboard → shape model translation. Everything the illustrator can
 * do to a shape happens through here — drawing, moving, resizing, placing text and
 * steps, cropping and undo — so the rules live in one place that can be tested by
 * calling the methods directly. */
public sealed class EditorController
{
    public const double MinSize = 3;

    private readonly UndoHistory<EditorState> _history;
    private readonly Func<EditorTool, ToolStyle> _styleFor;

    private Gesture _gesture = Gesture.None;
    private Pt _start;
    private Shape? _original;
    private ShapeHandle _handle;
    private EditorState? _live;
    private Box _cropAtStart;                 // the crop box when a crop gesture began

    /* The picture's footprint. */
    private readonly Box _image;

    public EditorController(EditorState initial, Func<EditorTool, ToolStyle> styleFor,
        int imageWidth = 100000, int imageHeight = 100000)
    {
        _history = new UndoHistory<EditorState>(initial);
        _styleFor = styleFor;
        _image = new Box(0, 0, imageWidth, imageHeight);
    }

    public event Action? Changed;
    public event Action? Committed;
    public event Action<int>? TextEditRequested;

    /* The drawing being worked on: the last committed state plus whatever the live
     * gesture has added or moved. */
    public EditorState State => _live ?? _history.Current;

    public EditorState CommittedState => _history.Current;
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    public int? SelectedId { get; private set; }
    public Shape? Selected => State.Find(SelectedId);
    public bool IsBusy => _gesture != Gesture.None;

    /* The crop draft covers both modes: while the crop tool is active, it is the
     * region being edited (dragged, resized or typed into); otherwise it is the
     * last committed crop, or the whole picture. */
    public Box? CropDraft { get; private set; }

    public EditorTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            _tool = value;

            // Entering crop mode starts the draft from the committed crop; leaving it drops the
            // draft so crop handles no longer capture the pointer.
            CropDraft = value == EditorTool.Crop ? CurrentCropBox : null;
            if (value == EditorTool.Crop) SelectedId = null;
            Changed?.Invoke();
        }
    }

    private EditorTool _tool = EditorTool.Outline;

    private Box CurrentCropBox =>
        _history.Current.Crop is { } c ? new Box(c.X, c.Y, c.Width, c.Height) : Canvas;

    private Box Canvas
    {
        get
        {
            var b = _history.Current.CanvasBounds((int)_image.Width, (int)_image.Height);
            return new Box(b.X, b.Y, b.Width, b.Height);
        }
    }

    /* ---------------- pointer ---------------- */

    public void PointerDown(Pt p, double tolerance)
    {
        _start = p;
        _live = null;
        _original = null;

        /* The crop comes first: while it is active, its handles own the pointer —
         * so a thin annotation's handles can never steal a crop corner. */
        if (Tool == EditorTool.Crop && CropDraft is { } crop)
        {
            _cropAtStart = crop;
            _handle = BoxHandleAt(crop, p, tolerance);
            // Order matters: a handle wins over the inside of the box, and a press outside the box
            // starts a new crop region.
            _gesture = _handle != ShapeHandle.None ? Gesture.CropResizing
                     : crop.Contains(p)            ? Gesture.CropMoving
                                                   : Gesture.CropDrawing;
            return;
        }

        /* Handles first, so a selected shape's corners remain grabbable even
         * where another shape lies beneath them. */
        if (Selected is { } sel && HandleAt(sel, p, tolerance) is { } h && h != ShapeHandle.None)
        {
            _gesture = Gesture.Resizing;
            _original = sel;
            _handle = h;
            return;
        }

        switch (Tool)
        {
            case EditorTool.Select:
            {
                var hit = ShapeAt(p, tolerance);
                SelectedId = hit?.Id;
                // A press on empty space clears the selection and starts no gesture, so the
                // release commits nothing.
                _gesture = hit is null ? Gesture.None : Gesture.Moving;
                _original = hit;  // updates live with the drag; committed once on release
                Changed?.Invoke();
                break;
            }

            case EditorTool.Text:
            {
                /* Clicking an existing piece of text opens it for editing rather
                 * than planting a second one on top of it. */
                var hit = ShapeAt(p, tolerance) as TextShape;
                _original = hit;
                if (hit is not null) SelectedId = hit.Id;
                // A press on empty space places new text on release; a press on existing text may
                // drag it or, without a drag, open it.
                _gesture = hit is null ? Gesture.Click : Gesture.Moving;
                Changed?.Invoke();
                break;
            }

            case EditorTool.Step:
                _gesture = Gesture.Click;
                break;

            default:
                _gesture = Gesture.Drawing;
                break;
        }
    }

    public void PointerMove(Pt p, bool constrain)
    {
        // Live previews are always built from the committed state, never from the previous
        // preview, so each move replaces the whole preview instead of stacking onto it.
        var state = _history.Current;

        switch (_gesture)
        {
            case Gesture.Drawing:
            {
                var shape = NewShape(_start, p, constrain, state.NextId);
                // Too small a drag, or a tool that makes no shape, clears the preview instead of
                // leaving a stale one.
                _live = shape is null ? null : state.Add(shape);
                break;
            }

            case Gesture.Moving when _original is not null:
                // Moves are measured from the press point against the shape as it was, so the
                // offset is absolute for the whole drag.
                _live = state.Replace(_original.Move(p.X - _start.X, p.Y - _start.Y));
                break;

            case Gesture.Resizing when _original is not null:
                _live = state.Replace(Resize(_original, _handle, p, constrain));
                break;

            /* Dragging the crop box is constrained to the picture, so it can
             * always be confirmed; a fully transparent margin was never intended. */
            case Gesture.CropDrawing:
                // With constrain held the second corner is squared off before clamping, so the
                // clamped result may no longer be square where it meets an edge.
                CropDraft = ClampToImage(Box.FromPoints(_start, constrain ? Square(_start, p) : p));
                break;

            case Gesture.CropMoving:
                // Offsets are taken from the box at press time, not the previous draft, so
                // rounding or clamping never builds up across moves.
                CropDraft = MoveInsideImage(_cropAtStart.Offset(p.X - _start.X, p.Y - _start.Y));
                break;

            case Gesture.CropResizing:
                CropDraft = ClampToImage(ResizeBox(_cropAtStart, _handle, p));
                break;

            default:
                return;
        }

        Changed?.Invoke();
    }

    public void PointerUp(Pt p, bool constrain, double tolerance)
    {
        // The release point is applied as a last move first, so the committed state matches where
        // the pointer was let go even when no move event arrived there.
        PointerMove(p, constrain);
        var gesture = _gesture;
        _gesture = Gesture.None;
        // Counts as a drag only past 3 units; below that a press-and-release is treated as a
        // click, e.g. a 2-unit jitter on text still opens it for editing.
        var dragged = p.DistanceTo(_start) >= 3;
        var handled = true;

        switch (gesture)
        {
            case Gesture.Drawing:
                if (_live?.Shapes.LastOrDefault() is { } shape && IsBigEnough(shape))
                {
                    // A new shape is the last one added to the live state, so LastOrDefault picks
                    // it out; the crop is widened so the new shape is not cut off.
                    Commit(GrowCropToFit(_live, shape.Id));
                    SelectedId = shape.Id;
                }
                else
                {
                    // A click never makes an invisible shape, and its zero-size preview is dropped
                    // first so the hit test finds the shape beneath rather than the preview.
                    _live = null;
                    SelectedId = ShapeAt(p, tolerance)?.Id;
                }
                break;

            case Gesture.Moving when Tool == EditorTool.Text && !dragged && _original is TextShape text:
                /* A click (not a drag) on existing text opens it for editing. */
                TextEditRequested?.Invoke(text.Id);
                break;

            case Gesture.Click when Tool == EditorTool.Text:
                PlaceText(_start);
                break;

            case Gesture.Click when Tool == EditorTool.Step:
                PlaceStep(_start);
                break;

            // A crop drag smaller than MinSize on either side counts as a click and restores the
            // box as it was when the gesture began.
            case Gesture.CropDrawing when CropDraft is { } c && (c.Width < MinSize || c.Height < MinSize):
                CropDraft = _cropAtStart;   // a click, not a drag — nothing changes
                break;

            default:
                handled = false;
                break;
        }

        // Gestures not handled above (move, resize, and a large-enough crop drag) fall through to
        // here; an unchanged live state is skipped so a click on a shape pushes no empty history
        // entry.
        if (!handled && _live is not null && _live != _history.Current)
            Commit(_original is not null ? GrowCropToFit(_live, _original.Id) : _live);

        _live = null;
        _original = null;
        Changed?.Invoke();
    }

    public void CancelGesture()
    {
        if (_gesture is Gesture.CropDrawing or Gesture.CropMoving or Gesture.CropResizing)
            CropDraft = _cropAtStart;

        _gesture = Gesture.None;
        _live = null;
        _original = null;
        Changed?.Invoke();
    }

    /* Selects the text under the point and asks for it to be opened for editing. */
    public bool EditTextAt(Pt p, double tolerance)
    {
        if (ShapeAt(p, tolerance) is not TextShape text) return false;

        SelectedId = text.Id;
        Changed?.Invoke();
        TextEditRequested?.Invoke(text.Id);
        return true;
    }

    /* ---------------- cursor ---------------- */

    public EditorCursor CursorAt(Pt p, double tolerance)
    {
        if (Tool == EditorTool.Crop && CropDraft is { } crop)
        {
            var handle = BoxHandleAt(crop, p, tolerance);
            return handle != ShapeHandle.None ? CursorFor(handle)
                 : crop.Contains(p)           ? EditorCursor.Move
                                              : EditorCursor.Cross;
        }

        if (Selected is { } sel && HandleAt(sel, p, tolerance) is { } h && h != ShapeHandle.None)
            return CursorFor(h);

        return Tool switch
        {
            EditorTool.Select => ShapeAt(p, tolerance) is null ? EditorCursor.Arrow : EditorCursor.Move,
            EditorTool.Text => ShapeAt(p, tolerance) is TextShape ? EditorCursor.Move : EditorCursor.IBeam,
            _ => EditorCursor.Cross,
        };
    }

    /* ---------------- text ---------------- */

    private void PlaceText(Pt at)
    {
        var style = _styleFor(EditorTool.Text);
        var id = _history.Current.NextId;
        var text = new TextShape
        {
            Id = id,
            Position = at.Offset(0, -style.FontSize * 0.65),  // click lands around the vertical middle of the text
            Color = style.Color,
            FontSize = style.FontSize,
            Bold = style.Bold,
            Background = style.TextBackground,
        };
        // The merge key ties this push to the later typing pushes for the same id, letting
        // placement and typing merge into one undo step until FinishText seals it.
        _history.Push(_history.Current.Add(text), TextKey(id));
        SelectedId = id;
        TextEditRequested?.Invoke(id);
    }

    public void UpdateText(int id, string value)
    {
        // A non-text id or an unchanged string adds nothing to history.
        if (_history.Current.Find(id) is not TextShape t || t.Text == value) return;

        _history.Push(_history.Current.Replace(t with { Text = value }), TextKey(id));
        Committed?.Invoke();
        Changed?.Invoke();
    }

    /* Confirm, cancel or lose-focus end of an edit: erase text that is empty,
     * otherwise make sure it still fits the picture. */
    public void FinishText(int id)
    {
        // Whitespace-only text counts as empty and is removed, not kept as an invisible shape.
        if (_history.Current.Find(id) is TextShape { } t && string.IsNullOrWhiteSpace(t.Text))
        {
            _history.Push(_history.Current.Remove(id), TextKey(id));
            if (SelectedId == id) SelectedId = null;
            Committed?.Invoke();
        }
        else
        {
            var grown = GrowCropToFit(_history.Current, id).KeepCanvas((int)_image.Width, (int)_image.Height);
            if (grown != _history.Current)
            {
                _history.Push(grown, TextKey(id));
                Committed?.Invoke();
            }
        }

        // Sealing closes the merge run so the next edit to this text starts a new undo entry.
        _history.Seal();
        Changed?.Invoke();
    }

    private static string TextKey(int id) => $"text:{id}";

    /* ---------------- step ---------------- */

    private void PlaceStep(Pt at)
    {
        var style = _styleFor(EditorTool.Step);
        var step = new StepShape
        {
            Id = _history.Current.NextId,
            Centre = at,
            Color = style.Color,
            Size = style.StepSize,
        };

        Commit(GrowCropToFit(_history.Current.Add(step), step.Id));
        SelectedId = step.Id;
    }

    /* The crop edges the shape touches get pushed out to take it in, which keeps
     * the new change on screen rather than shearing away where it lay. A shape
     * that already fits leaves the crop exactly where it was. */
    internal static EditorState GrowCropToFit(EditorState state, int shapeId)
    {
        // Redactions never grow the crop; the state is also returned unchanged when there is no
        // crop or the id is not found.
        if (state.Crop is not { } crop || state.Find(shapeId) is not { } shape || shape is RedactShape)
            return state;

        var b = shape.Bounds;
        // Bounds are rounded outward to whole pixels, so a shape edge at 10.2 grows the crop to 10
        // and one at 20.1 to 21, keeping the whole shape inside.
        var grown = crop.Union(LorroNia.Capture.PixelRect.FromEdges(
            (int)Math.Floor(b.X), (int)Math.Floor(b.Y),
            (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom)));

        // The original state is returned when nothing grows, so callers can compare it with the
        // current state to skip a history push.
        return grown == crop ? state : state with { Crop = grown };
    }

    /* ---------------- crop ---------------- */

    /* Commits the drag/type-in region; applying the whole picture clears any crop.
     * An empty selection is ignored — it would destroy the image. */
    public void ApplyCrop()
    {
        if (CropDraft is not { } draft) return;

        var rounded = LorroNia.Capture.PixelRect.FromEdges(
            (int)Math.Round(draft.X), (int)Math.Round(draft.Y),
            (int)Math.Round(draft.Right), (int)Math.Round(draft.Bottom));

        var whole = _history.Current.CanvasBounds((int)_image.Width, (int)_image.Height);
        // A region equal to the whole canvas is stored as no crop, and an empty one is ignored the
        // same way, so either one removes any crop.
        var crop = rounded == whole || rounded.IsEmpty ? (LorroNia.Capture.PixelRect?)null : rounded;

        if (crop != _history.Current.Crop) Commit(_history.Current with { Crop = crop });

        // The draft is refreshed from the committed crop so the on-screen box matches what was
        // stored after rounding.
        CropDraft = CurrentCropBox;
        Changed?.Invoke();
    }

    /* Leaves the tool without cropping — the draft snaps back to the committed
     * crop, so nothing half-made lingers into another tool. */
    public void CancelCrop()
    {
        CropDraft = CurrentCropBox;
        Changed?.Invoke();
    }

    /* Widens the draft to the whole picture while still editing the crop. */
    public void ResetCropDraft()
    {
        CropDraft = Canvas;
        Changed?.Invoke();
    }

    /* Records a new scale for the picture, kept within sane bounds; an unchanged
     * scale adds nothing to the history. */
    public void SetScale(double scale)
    {
        // Scale is held between 0.01 and 10; differences below 1e-9 count as unchanged so float
        // noise pushes no entry.
        scale = Math.Clamp(scale, 0.01, 10);

        if (Math.Abs(scale - _history.Current.Scale) < 1e-9) return;

        Commit(_history.Current with { Scale = scale });
        Changed?.Invoke();
    }

    private Box ClampToImage(Box box)
    {
        var image = Canvas;
        var x = Math.Clamp(box.X, image.X, image.Right);
        var y = Math.Clamp(box.Y, image.Y, image.Bottom);
        var right = Math.Clamp(box.Right, image.X, image.Right);
        var bottom = Math.Clamp(box.Bottom, image.Y, image.Bottom);
        // Each edge is clamped on its own, so a box partly outside shrinks to the overlap; one
        // fully outside collapses to zero width or height.
        return new Box(x, y, right - x, bottom - y);
    }

    /* Slides the region back inside rather than shrinking it, so an area dragged
     * past an edge keeps its size. */
    private Box MoveInsideImage(Box box)
    {
        var image = Canvas;
        // The upper bound is kept at least the image origin, so a box wider than the image pins to
        // the left edge instead of giving Clamp an inverted range.
        return box with
        {
            X = Math.Clamp(box.X, image.X, Math.Max(image.X, image.Right - box.Width)),
            Y = Math.Clamp(box.Y, image.Y, Math.Max(image.Y, image.Bottom - box.Height)),
        };
    }

    /* ---------------- selection edits ---------------- */

    public bool DeleteSelected()
    {
        if (Selected is null) return false;
        Commit(_history.Current.Remove(Selected.Id));
        SelectedId = null;
        Changed?.Invoke();
        return true;
    }

    /* Clears the selection. */
    public void Deselect()
    {
        SelectedId = null;
        Changed?.Invoke();
    }

    /* ---------------- history ---------------- */

    /* An undo while a gesture is in flight would let the gesture's own drift land
     * on top of the restored state (or push a phantom entry on release). */
    public void Undo()
    {
        // The undo is refused, not queued, while any gesture is in progress.
        if (IsBusy || !_history.Undo()) return;
        AfterHistoryJump();
    }

    public void Redo()
    {
        if (IsBusy || !_history.Redo()) return;
        AfterHistoryJump();
    }

    /* A restored crop carries its own box, so the draft must be told or the
     * next crop refinement would revert what the undo just did. */
    private void AfterHistoryJump()
    {
        if (Tool == EditorTool.Crop) CropDraft = CurrentCropBox;
        Committed?.Invoke();
        Changed?.Invoke();
    }

    /* A rapid run of changes to the same selection — a stroke-width drag, a
     * slider — is one history entry, not forty. */
    public void UpdateSelected(Func<Shape, Shape> change, string mergeKey)
    {
        if (Selected is not { } sel) return;

        // The id is restored after the change so a callback can never turn the edit into a
        // different or new shape.
        var updated = change(sel) with { Id = sel.Id };
        if (updated == sel) return;

        // The key includes the shape id, so runs on different shapes never merge into one entry.
        _history.Push(_history.Current.Replace(updated), $"{mergeKey}:{sel.Id}");
        Committed?.Invoke();
        Changed?.Invoke();
    }

    public void SetSpotlightDim(double opacity)
    {
        var state = _history.Current;

        var updated = state with
        {
            Shapes = state.Shapes.ConvertAll<Shape>(s =>
                s is RectShape r && r.Style == RectStyle.Spotlight ? r with { Opacity = opacity } : s),
        };

        if (updated == state) return;

        _history.Push(updated, "spotlight-dim");
        Committed?.Invoke();
        Changed?.Invoke();
    }

    /* ---------------- hit testing ---------------- */

    public static EditorTool ToolFor(Shape shape) => shape switch
    {
        RectShape { Style: RectStyle.Highlight } => EditorTool.Highlight,
        RectShape { Style: RectStyle.Spotlight } => EditorTool.Spotlight,
        RectShape => EditorTool.Outline,
        TextShape => EditorTool.Text,
        StepShape => EditorTool.Step,
        RedactShape => EditorTool.Redact,
        _ => EditorTool.Arrow,
    };

    public Shape? ShapeAt(Pt p, double tolerance)
    {
        // Shapes are searched from the last to the first, so the topmost drawn shape wins where
        // shapes overlap.
        for (var i = State.Shapes.Count - 1; i >= 0; i--)
            if (Hits(State.Shapes[i], p, tolerance)) return State.Shapes[i];

        return null;
    }

    private static bool Hits(Shape shape, Pt p, double tolerance) => shape switch
    {
        ArrowShape a => DistanceToSegment(p, a.Start, a.End) <= Math.Max(a.Thickness, a.HeadSize * 0.5) / 2 + tolerance,
        StepShape s => p.DistanceTo(s.Centre) <= s.Size / 2 + tolerance,
        _ => shape.Bounds.Inflate(tolerance).Contains(p),
    };

    public static IEnumerable<(ShapeHandle, Pt)> Handles(Shape shape)
    {
        if (shape is ArrowShape a)
            return [(ShapeHandle.ArrowStart, a.Start), (ShapeHandle.ArrowEnd, a.End)];

        if (shape is IBoxShape box) return BoxHandles(box.Box);

        return [];
    }

    public static IEnumerable<(ShapeHandle, Pt)> BoxHandles(Box b)
    {
        var c = b.Centre;
        yield return (ShapeHandle.TopLeft, new Pt(b.X, b.Y));
        yield return (ShapeHandle.Top, new Pt(c.X, b.Y));
        yield return (ShapeHandle.TopRight, new Pt(b.Right, b.Y));
        yield return (ShapeHandle.Right, new Pt(b.Right, c.Y));
        yield return (ShapeHandle.BottomRight, new Pt(b.Right, b.Bottom));
        yield return (ShapeHandle.Bottom, new Pt(c.X, b.Bottom));
        yield return (ShapeHandle.BottomLeft, new Pt(b.X, b.Bottom));
        yield return (ShapeHandle.Left, new Pt(b.X, c.Y));
    }

    private static ShapeHandle HandleAt(Shape shape, Pt p, double tolerance) =>
        NearestHandle(Handles(shape), p, tolerance);

    private static ShapeHandle BoxHandleAt(Box box, Pt p, double tolerance) =>
        NearestHandle(BoxHandles(box), p, tolerance);

    private static ShapeHandle NearestHandle(
        IEnumerable<(ShapeHandle, Pt)> handles, Pt p, double tolerance)
    {
        var best = ShapeHandle.None;
        var bestDistance = double.MaxValue;

        foreach (var (h, pos) in handles)
        {
            // Distance is measured as a square (the larger axis gap), matching square handle
            // grips; on a tie the first handle listed wins.
            var d = Math.Max(Math.Abs(pos.X - p.X), Math.Abs(pos.Y - p.Y));
            if (d <= tolerance && d < bestDistance) { best = h; bestDistance = d; }
        }

        return best;
    }

    /* ---------------- shape construction ---------------- */

    private Shape? NewShape(Pt from, Pt to, bool constrain, int id)
    {
        var style = _styleFor(Tool);
        var box = Box.FromPoints(from, constrain ? Square(from, to) : to);

        switch (Tool)
        {
            case EditorTool.Arrow:
                return new ArrowShape
                {
                    Id = id,
                    Start = from,
                    End = constrain ? SnapAngle(from, to) : to,
                    Color = style.Color,
                    Thickness = style.Thickness,
                    HeadSize = style.HeadSize,
                };

            case EditorTool.Redact:
                return new RedactShape
                {
                    Id = id,
                    Box = box,
                    Mode = style.RedactMode,
                    BlockSize = style.BlockSize,
                    Color = "#000000",
                };

            case EditorTool.Outline:
            case EditorTool.Highlight:
            case EditorTool.Spotlight:
                return new RectShape
                {
                    Id = id,
                    Style = Tool switch
                    {
                        EditorTool.Highlight => RectStyle.Highlight,
                        EditorTool.Spotlight => RectStyle.Spotlight,
                        _ => RectStyle.Outline,
                    },
                    Box = box,
                    Color = style.Color,
                    Thickness = style.Thickness,
                    /* One spotlight has one dimming; a second one drawn starts
                     * from the existing dimming rather than resetting it. */
                    Opacity = Tool == EditorTool.Spotlight
                        ? _history.Current.Shapes.OfType<RectShape>().FirstOrDefault(s => s.Style == RectStyle.Spotlight)?.Opacity ?? style.Opacity
                        : style.Opacity,
                    CornerRadius = style.Rounded ? style.CornerRadius : 0,
                };

            default:
                return null;
        }
    }

    private static bool IsBigEnough(Shape shape) => shape switch
    {
        ArrowShape a => a.Start.DistanceTo(a.End) >= 6,
        _ => shape.Bounds.Width >= MinSize && shape.Bounds.Height >= MinSize,
    };

    internal static Shape Resize(Shape shape, ShapeHandle handle, Pt p, bool constrain) => shape switch
    {
        ArrowShape a when handle == ShapeHandle.ArrowStart => a with
        {
            Start = constrain ? SnapAngle(a.End, p) : p,
        },

        ArrowShape a => a with { End = constrain ? SnapAngle(a.Start, p) : p },

        IBoxShape box => box.WithBox(ResizeBox(box.Box, handle, p)),

        _ => shape,
    };

    private static Box ResizeBox(Box b, ShapeHandle handle, Pt p)
    {
        var left = b.X;
        var top = b.Y;
        var right = b.Right;
        var bottom = b.Bottom;

        // Corner handles set two edges and side handles one; FromPoints then normalises, so
        // dragging past the opposite edge flips the box instead of making a negative size.
        if (handle is ShapeHandle.TopLeft or ShapeHandle.Left or ShapeHandle.BottomLeft) left = p.X;
        if (handle is ShapeHandle.TopRight or ShapeHandle.Right or ShapeHandle.BottomRight) right = p.X;
        if (handle is ShapeHandle.TopLeft or ShapeHandle.Top or ShapeHandle.TopRight) top = p.Y;
        if (handle is ShapeHandle.BottomLeft or ShapeHandle.Bottom or ShapeHandle.BottomRight) bottom = p.Y;

        return Box.FromPoints(new Pt(left, top), new Pt(right, bottom));
    }

    /* ---------------- geometry helpers ---------------- */

    internal static Pt Square(Pt from, Pt to)
    {
        // The longer side is used for both axes, keeping the drag direction, e.g. from (0,0) to
        // (5,-2) gives (5,-5).
        var side = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
        return new Pt(from.X + Math.Sign(to.X - from.X) * side, from.Y + Math.Sign(to.Y - from.Y) * side);
    }

    internal static Pt SnapAngle(Pt from, Pt to)
    {
        const double step = Math.PI / 12;  // 15°

        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // The angle is rounded to the nearest 15° while length is kept, so the end point moves
        // along a circle around the start.
        var angle = Math.Round(Math.Atan2(dy, dx) / step) * step;

        return new Pt(from.X + length * Math.Cos(angle), from.Y + length * Math.Sin(angle));
    }

    private static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;

        // A zero-length segment would divide by zero, so the distance to its single point is used.
        if (len2 == 0) return p.DistanceTo(a);

        // t is clamped to 0..1 so points beyond either end measure to the nearest endpoint, not
        // the infinite line.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        return p.DistanceTo(new Pt(a.X + t * dx, a.Y + t * dy));
    }

    private static EditorCursor CursorFor(ShapeHandle handle) => handle switch
    {
        ShapeHandle.TopLeft or ShapeHandle.BottomRight => EditorCursor.SizeNWSE,
        ShapeHandle.TopRight or ShapeHandle.BottomLeft => EditorCursor.SizeNESW,
        ShapeHandle.Left or ShapeHandle.Right => EditorCursor.SizeWE,
        ShapeHandle.Top or ShapeHandle.Bottom => EditorCursor.SizeNS,
        /* Line endpoints have no resize cursor of their own. */
        _ => EditorCursor.Cross,
    };

    private void Commit(EditorState state)
    {
        /* Every commit keeps the canvas fitted to the picture, so the canvas, the
         * live preview and the history stay in agreement. */
        _history.Push(state.KeepCanvas((int)_image.Width, (int)_image.Height), null);
        Committed?.Invoke();
    }

    private enum Gesture
    {
        None,
        Drawing,
        Moving,
        Resizing,
        Click,
        CropDrawing,
        CropMoving,
        CropResizing,
    }
}
