using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Conductor.Ui.Editors.Rendering;
using SkiaSharp;

namespace Conductor.Ui.Editors
{
    /// <summary>
    /// The numbers the spike must report (section 8A.3): how many pieces and tiles
    /// were on screen, how many frames were drawn while the view moved, and the
    /// frame time at the section 8A.11 budget case.
    /// </summary>
    public readonly record struct SpikeReport
    {
        public int Pieces { get; init; }

        public int Tiles { get; init; }

        public long Frames { get; init; }

        /// <summary>
        /// Printed as "dropped frames" in the report.
        /// </summary>
        public long Stutters { get; init; }

        public double DrawMedianMs { get; init; }

        /// <summary>
        /// The only figure BudgetMet tests against the budget.
        /// </summary>
        public double DrawP99Ms { get; init; }

        public double DrawMaxMs { get; init; }

        public double IntervalMedianMs { get; init; }

        public double IntervalP99Ms { get; init; }

        /// <summary>
        /// Printed beside the interval median and not part of the pass test.
        /// </summary>
        public double Fps { get; init; }

        /// <summary>The section 8A.11 budget case: p99 draw at the piece count.</summary>
        public double BudgetMs => SceneRenderer.BudgetMsFor(Pieces);

        /// <summary>Met when the p99 draw time is inside the section 8A.11 budget.</summary>
        public bool BudgetMet => DrawP99Ms <= BudgetMs;

        /// <inheritdoc />
        public override string ToString() => string.Join(
            Environment.NewLine,
            "RenlaVex Conductor - S2 canvas performance spike",
            $"Budget: section 8A.11, frame time at {Pieces:N0} pieces while panning and zooming <= {BudgetMs:0} ms",
            string.Empty,
            $"  pieces              {Pieces,10:N0}",
            $"  tiles               {Tiles,10:N0}",
            $"  frames rendered     {Frames,10:N0}",
            $"  dropped frames      {Stutters,10:N0}",
            string.Empty,
            $"  draw time p50       {DrawMedianMs,10:0.000} ms",
            $"  draw time p99       {DrawP99Ms,10:0.000} ms   <- the budget number",
            $"  draw time max       {DrawMaxMs,10:0.000} ms",
            string.Empty,
            $"  frame interval p50  {IntervalMedianMs,10:0.000} ms   ({Fps:0.0} fps, vsync limited)",
            $"  frame interval p99  {IntervalP99Ms,10:0.000} ms",
            string.Empty,
            BudgetMet
                ? $"  RESULT: PASS - draw p99 {DrawP99Ms:0.000} ms is within the {BudgetMs:0} ms budget."
                : $"  RESULT: FAIL - draw p99 {DrawP99Ms:0.000} ms exceeds the {BudgetMs:0} ms budget.");
    }

    /// <summary>
    /// One frame of the scene. It holds its own scene lease for as long as the frame
    /// is pending, so a scene that changes while tiles are loading draws the scene it
    /// was cut for.
    /// </summary>
    internal sealed class SceneDrawOperation : ICustomDrawOperation
    {
        /// <summary>
        /// Set only by the constructor; one operation draws one fixed scene and viewport.
        /// </summary>
        private SceneRenderer m_renderer;
        private LayoutScene m_scene;
        private Viewport m_viewport;
        private CanvasRenderOptions m_options;
        private FrameStats m_stats;
        private Action<RenderCounters> m_report;
        private IDisposable m_sceneLease;

        /// <summary>
        /// sceneLease may be null, and Dispose then does nothing.
        /// </summary>
        public SceneDrawOperation(
            Rect bounds,
            SceneRenderer renderer,
            LayoutScene scene,
            Viewport viewport,
            CanvasRenderOptions options,
            FrameStats stats,
            Action<RenderCounters> report,
            IDisposable sceneLease = null)
        {
            m_renderer = renderer;
            m_scene = scene;
            m_viewport = viewport;
            m_options = options;
            m_stats = stats;
            m_report = report;
            m_sceneLease = sceneLease;
            Bounds = bounds;
        }

        public Rect Bounds { get; }

        /// <summary>
        /// Every point counts as a hit, inside Bounds or not.
        /// </summary>
        public bool HitTest(Point p) => true;

        /// <summary>
        /// No two operations are ever equal, so each frame counts as changed.
        /// </summary>
        public bool Equals(ICustomDrawOperation other) => false;

        /// <summary>
        /// Ends the hold on the scene once the operation is disposed; before that, the scene it was
        /// cut for stays held.
        /// </summary>
        public void Dispose() => m_sceneLease?.Dispose();

        public void Render(ImmediateDrawingContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            // Without Skia beneath the context, nothing is drawn and neither the stats nor the
            // report are updated.
            var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();

            if (lease is null)
            {
                return;
            }

            // The lease lasts only for this call; its canvas must not be kept past it.
            using var skia = lease.Lease();

            var width = (float)Bounds.Width;
            var height = (float)Bounds.Height;
            var area = new SKRect(0, 0, width, height);
            // The timing covers only the renderer call, not the lease or the report.
            var started = FrameStats.BeginDraw();
            var counters = m_renderer.Render(skia.SkCanvas, area, m_viewport, m_scene, m_options, m_stats);

            // EndDraw runs before the report, so the frame is already counted when the callback
            // runs.
            m_stats.EndDraw(started);
            m_report(counters);
        }
    }
}
