/*
 * Tests editor helpers that need no window: the command palette's subsequence match, the
 * zoom-to-detail mapping, and the template gallery's layout and hit tests. It also draws one frame
 * of a generated scene through Skia in a headless Avalonia session and reads the pixels back. The
 * frame test compares the renderer's piece counter with the pieces whose bounds meet the visible
 * rectangle, so it checks culling as well as drawing.
 */
namespace Conductor.Tests;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Media;
using Conductor.App;
using Conductor.Ui.Editors;
using Conductor.Ui.Editors.Rendering;
using Conductor.Ui.Editors.Spike;

public sealed class EditorsTests
{
	[Fact]
	public void PaletteFindsACommandByATypedSubsequenceAndHidesSelectionOnlyOnesWithoutASelection()
	{
		// "delsel" matches as letters in order, not as a substring, so select.delete ranks first
		// while a selection exists.
		Assert.Equal("select.delete", CommandPalette.Matching("delsel", EditorTool.Select, hasSelection: true)[0].Id);
		Assert.DoesNotContain(CommandPalette.Matching("delsel", EditorTool.Select, hasSelection: false), e => e.NeedsSelection);
		Assert.Equal("edit.undo", CommandPalette.Matching("udo", EditorTool.Select, hasSelection: false)[0].Id);
	}

	/// <summary>
	/// The boundary sits at 8 percent: 7.9 still gives Schematic and 8 already gives Outline.
	/// </summary>
	[Theory]
	[InlineData(7.9, DetailLevel.Schematic)]
	[InlineData(8, DetailLevel.Outline)]
	[InlineData(75, DetailLevel.Detailed)]
	[InlineData(200, DetailLevel.Inspection)]
	public void ZoomPicksTheDetailLevel(double zoomPercent, DetailLevel level) =>
		Assert.Equal(level, DetailLevels.ForZoom(zoomPercent));

	[Fact]
	public void TemplateGalleryLaysOutItsCardsAndHitTestsOne()
	{
		var canvas = new Size(1280, 800);

		var cards = TemplateGallery.LayOut(canvas);

		Assert.Equal(Templates.Gallery.Count, cards.Count);
		// Card 5 spans x 286 to 450 and y 228 to 350, so (300, 300) hits it. (281, 300) lies just
		// left of it: it is on no card but still over the gallery.
		Assert.Equal(new Rect(286, 228, 164, 122), cards[5].Bounds);
		Assert.Equal(Templates.Gallery[5], TemplateGallery.At(canvas, new Point(300, 300)));
		Assert.Null(TemplateGallery.At(canvas, new Point(281, 300)));
		Assert.True(TemplateGallery.Over(canvas, new Point(281, 300)));
	}

	[Fact]
	public async Task OneFrameOfTheGeneratedLayoutDrawsTrackUnderSkia()
	{
		var scene = GeneratedLayout.Generate(1000);
		var viewport = new Viewport(400, 1314, 10);
		// Half of the 640 by 480 window, converted to millimetres, so view is the world rectangle
		// the frame shows around (400, 1314).
		var half = new Vector(320, 240) / viewport.PixelsPerMm;
		var view = new Rect(new Point(400, 1314) - half, new Point(400, 1314) + half);
		using var session = HeadlessUnitTestSession.StartNew(typeof(SkiaApp));

		var (counters, frames, dark) = await session.Dispatch(() =>
		{
			RenderCounters counters = default;
			var stats = new FrameStats();
			var operation = new SceneDrawOperation(
				new Rect(0, 0, 640, 480), new SceneRenderer(), scene, viewport, new CanvasRenderOptions(), stats, c => counters = c);
			var window = new Window { Width = 640, Height = 480, Template = new FuncControlTemplate((_, _) => new SceneView(operation)) };
			window.Show();
			using var frame = window.CaptureRenderedFrame()!;
			using var pixels = frame.Lock();
			var bytes = new byte[pixels.RowBytes * pixels.Size.Height];
			System.Runtime.InteropServices.Marshal.Copy(pixels.Address, bytes, 0, bytes.Length);
			// Each 4-byte chunk is one pixel, and a pixel counts as dark when its first three
			// channels are all under 128.
			return (counters, stats.Frames, bytes.Chunk(4).Count(p => p[0] < 128 && p[1] < 128 && p[2] < 128));
		}, CancellationToken.None);

		Assert.Equal(scene.Pieces.Count(p => p.Bounds.Intersects(view)), counters.Pieces);
		// The range check shows that some pieces were drawn and that at least one was culled.
		Assert.InRange(counters.Pieces, 1, scene.Pieces.Count - 1);
		Assert.True(counters.Tiles > 0);
		Assert.True(frames > 0);
		Assert.True(dark > 1000, $"{dark} dark pixels");
	}

	/// <summary>The headless application, drawing through Skia so a frame can be captured.</summary>
	public sealed class SkiaApp : Application
	{
		/// <summary>
		/// Setting UseHeadlessDrawing to false keeps Skia as the renderer, so CaptureRenderedFrame
		/// returns real pixels.
		/// </summary>
		public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<SkiaApp>()
			.UseSkia()
			.UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
	}

	private sealed class SceneView(SceneDrawOperation operation) : Control
	{
		public override void Render(DrawingContext context) => context.Custom(operation);
	}
}
