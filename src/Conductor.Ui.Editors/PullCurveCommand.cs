using System;
using System.Globalization;
using Conductor.App;
using Conductor.Model;

namespace Conductor.Ui.Editors
{
    /// <summary>
    /// Pull one end of an existing curve straight: the layout sends back a new flex
    /// path and the placement to put it on, keeping the joins it had, and this
    /// applies both in one undoable command. The number the designer wants is
    /// <see cref="FlexPath.MinimumRadiusMm"/>: the tightest bend left anywhere along
    /// the new road (section 8X.4's per-curve minimum, never an average).
    /// </summary>
    public sealed class PullCurveCommand : IPlanCommand
    {
        private PieceId m_id;
        private FlexPath m_path;
        private Placement m_placement;

        /// <param name="id">The siting to change.</param>
        /// <param name="path">The new flex path.</param>
        /// <param name="at">The placement that path is committed to.</param>
        public PullCurveCommand(PieceId id, FlexPath path, Placement at)
        {
            m_id = id;
            m_path = path;
            m_placement = at;
        }

        /// <inheritdoc />
        public string Name => m_path.IsStraight
            ? "Pull the curve flat"
            : string.Create(
                CultureInfo.InvariantCulture,
                $"Pull the curve to R{m_path.MinimumRadiusMm:0}");

        /// <inheritdoc />
        public LayoutPlan Apply(LayoutPlan plan)
        {
            ArgumentNullException.ThrowIfNull(plan);

            // The path goes on before the move because the placement was worked out for the new
            // path. Both happen inside one command, so a single undo takes back both.
            return plan.Reshape(m_id, m_path).MovePiece(m_id, m_placement);
        }
    }
}
