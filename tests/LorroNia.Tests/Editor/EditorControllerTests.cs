using LorroNia.Capture;
using LorroNia.Editor;

namespace LorroNia.Tests;

public class EditorControllerTests
{
    // A 200 x 100 picture; every tool draws with the default style.
    static EditorController Make(EditorState? state = null) => new(state ?? new EditorState([]), _ => new ToolStyle(), 200, 100);

    static void Drag(EditorController c, Pt from, Pt to, bool shift = false)
    {
        c.PointerDown(from, 4);
        c.PointerMove(to, shift);
        c.PointerUp(to, shift, 4);
    }

    static void Click(EditorController c, Pt at) => Drag(c, at, at);

    [Theory]
    [InlineData(EditorTool.Outline, RectStyle.Outline)]
    [InlineData(EditorTool.Highlight, RectStyle.Highlight)]
    [InlineData(EditorTool.Spotlight, RectStyle.Spotlight)]
    public void A_box_tool_draws_by_a_drag_and_a_click_makes_nothing(EditorTool tool, RectStyle style)
    {
        var c = Make(new EditorState([new RectShape { Id = 1, Box = new(100, 50, 20, 20) }]));
        c.Tool = tool;
        // The default thickness of 4 must not make a click's zero box big enough; a click on a
        // shape selects it.
        Click(c, new(10, 10));
        Click(c, new(110, 60));
        Assert.Equal((1, 1), (c.State.Shapes.Count, c.SelectedId));

        Drag(c, new(40, 30), new(10, 10));
        var rect = Assert.IsType<RectShape>(c.State.Shapes[1]);
        Assert.Equal((style, new Box(10, 10, 30, 20)), (rect.Style, rect.Box));
        Assert.Equal(rect.Id, c.SelectedId);
    }

    [Fact]
    public void An_arrow_drawn_with_shift_snaps_to_15_degrees_keeping_its_length()
    {
        var c = Make();
        c.Tool = EditorTool.Arrow;
        Drag(c, new(50, 50), new(100, 60), shift: true);
        var arrow = Assert.IsType<ArrowShape>(Assert.Single(c.State.Shapes));
        var (dx, dy) = (arrow.End.X - 50, arrow.End.Y - 50);
        Assert.Equal(15, Math.Atan2(dy, dx) * 180 / Math.PI, 6);
        Assert.Equal(Math.Sqrt(50 * 50 + 10 * 10), Math.Sqrt(dx * dx + dy * dy), 6);
    }

    [Fact]
    public void An_arrow_whose_tail_is_near_the_edge_leaves_the_canvas_the_pictures_size()
    {
        var c = Make();
        c.Tool = EditorTool.Arrow;
        // Only the head needs half the head size of room; the tail needs half the thickness.
        Drag(c, new(3, 50), new(100, 50));
        Assert.Equal(new PixelRect(0, 0, 200, 100), c.State.CanvasBounds(200, 100));
    }

    [Fact]
    public void Text_is_placed_typed_and_finished_and_empty_text_is_removed()
    {
        var c = Make();
        c.Tool = EditorTool.Text;
        var asked = new List<int>();
        c.TextEditRequested += asked.Add;

        Click(c, new(20, 50));
        var id = Assert.Single(asked);
        c.UpdateText(id, "H");
        c.UpdateText(id, "Hi");
        c.FinishText(id);
        var text = Assert.IsType<TextShape>(Assert.Single(c.State.Shapes));
        // The click lands in the middle of the line: 0.65 of the font size below the top.
        Assert.Equal(("Hi", new Pt(20, 50 - 20 * 0.65)), (text.Text, text.Position));

        Click(c, new(150, 80));
        c.UpdateText(asked[^1], "  ");
        c.FinishText(asked[^1]);
        Assert.Single(c.State.Shapes);
        // The text that came to nothing left no undo step: the first undo takes "Hi" away.
        c.Undo();
        Assert.Empty(c.State.Shapes);
    }

    [Fact]
    public void Steps_are_placed_with_a_click_each()
    {
        var c = Make();
        c.Tool = EditorTool.Step;
        Click(c, new(20, 20));
        Click(c, new(80, 20));
        Assert.Equal([new(20, 20), new(80, 20)], c.State.Shapes.Cast<StepShape>().Select(s => s.Centre));
        Assert.Equal(2, c.SelectedId);
    }

    [Fact]
    public void A_redaction_is_drawn_with_the_tools_mode_and_block()
    {
        // Not the defaults (Pixelate, 10), so a shape that ignored the style would fail.
        var c = new EditorController(new EditorState([]), _ => new ToolStyle { RedactMode = RedactMode.Solid, BlockSize = 6 }, 200, 100);
        c.Tool = EditorTool.Redact;
        Drag(c, new(10, 10), new(50, 30));
        var redact = Assert.IsType<RedactShape>(Assert.Single(c.State.Shapes));
        Assert.Equal((new Box(10, 10, 40, 20), RedactMode.Solid, 6), (redact.Box, redact.Mode, redact.BlockSize));
    }

    [Fact]
    public void A_shape_is_selected_moved_resized_by_a_handle_and_deleted()
    {
        var c = Make(new EditorState([new RectShape { Id = 1, Box = new(10, 10, 20, 20) }]));
        c.Tool = EditorTool.Select;
        Box BoxNow() => ((RectShape)c.State.Shapes[0]).Box;

        // The click rebuilds the state from a new list; equal content must push no undo step.
        Click(c, new(20, 20));
        Assert.Equal(1, c.SelectedId);
        Assert.False(c.CanUndo);

        Drag(c, new(20, 20), new(30, 25));
        Assert.Equal(new Box(20, 15, 20, 20), BoxNow());
        Drag(c, new(41, 36), new(50, 45));  // the bottom-right handle, grabbed within tolerance
        Assert.Equal(new Box(20, 15, 30, 30), BoxNow());

        Assert.True(c.DeleteSelected());
        Assert.Empty(c.State.Shapes);
        Assert.Null(c.SelectedId);
    }

    [Fact]
    public void A_crop_is_drawn_applied_cancelled_and_reset_to_the_whole_picture()
    {
        var c = Make();
        c.Tool = EditorTool.Crop;
        Assert.Equal(new Box(0, 0, 200, 100), c.CropDraft);

        // A press outside the draft draws a new one, clamped to the picture; applying rounds it.
        Drag(c, new(-10, 120), new(60.4, 40));
        c.ApplyCrop();
        Assert.Equal(new PixelRect(0, 40, 60, 60), c.State.Crop);

        // A draft moved past an edge slides back and keeps its size; cancel restores the crop.
        Drag(c, new(30, 70), new(300, 70));
        Assert.Equal(new Box(140, 40, 60, 60), c.CropDraft);
        c.CancelCrop();
        Assert.Equal(new Box(0, 40, 60, 60), c.CropDraft);

        c.ResetCropDraft();
        c.ApplyCrop();
        Assert.Null(c.State.Crop);
    }

    [Fact]
    public void A_shape_drawn_outside_the_crop_grows_it_and_a_crop_grown_to_the_canvas_is_none()
    {
        var c = Make(new EditorState([], new PixelRect(10, 10, 50, 40)));
        Drag(c, new(50, 40), new(80.5, 70));
        Assert.Equal(new PixelRect(10, 10, 71, 60), c.State.Crop);

        Drag(c, new(0, 0), new(199.5, 99.5));
        Assert.Null(c.State.Crop);
    }

    [Theory]
    [InlineData(0.001, 0.01)]
    [InlineData(50, 10)]
    [InlineData(1, 1)]
    public void SetScale_is_clamped_to_1_to_1000_percent_and_an_unchanged_one_pushes_nothing(double asked, double kept)
    {
        var c = Make();
        c.SetScale(asked);
        Assert.Equal(kept, c.State.Scale);
        Assert.Equal(kept != 1, c.CanUndo);
    }

    [Fact]
    public void Undo_and_redo_take_a_typed_run_as_one_step_which_ends_at_finish()
    {
        var c = Make();
        Drag(c, new(10, 10), new(40, 40));
        c.Tool = EditorTool.Text;
        var id = 0;
        c.TextEditRequested += i => id = i;
        Click(c, new(100, 50));
        c.UpdateText(id, "a");
        c.UpdateText(id, "ab");
        c.FinishText(id);
        c.UpdateText(id, "abc");
        string? TextNow() => c.State.Shapes.OfType<TextShape>().SingleOrDefault()?.Text;

        c.Undo();
        Assert.Equal("ab", TextNow());
        c.Undo();
        Assert.Equal((1, null), (c.State.Shapes.Count, TextNow()));
        c.Redo();
        Assert.Equal("ab", TextNow());
        Assert.True(c.CanRedo);
        c.Undo();
        c.Undo();
        Assert.False(c.CanUndo);
    }
}
