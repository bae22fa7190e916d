using System;
using System.Collections.Generic;
using Avalonia;
using Conductor.Ui.Editors.Rendering;

namespace Conductor.Ui.Editors.Spike
{
    /// <summary>
    /// Builds the 5-to-10k-piece layout the S2 spike walks the camera over
    /// (section 8A.3, row 3: "a 5-to-10k-piece layout"). A real section 5.4
    /// layout catalogue does not exist yet, so the spike lays its own out.
    /// The geometry is the layout engine's job (section 3.4), so this gets
    /// no tests (sections 8.4, 8.9); it exists to feed real tiles into the
    /// real renderer, nothing more.
    /// </summary>
    public static class GeneratedLayout
    {
        private const double StraightLengthMm = 168.0;

        private const double CurveRadiusMm = 438.0;
        private const double CurveArcRadians = 2.0 * Math.PI / 16.0;
        private const int CurveSamples = 6;

        /// <summary>
        /// Each curve turns 2π/16 = 22.5°, so 8 of them make a 180° semicircle that sends the next
        /// row back the other way.
        /// </summary>
        private const int CurvesPerSemicircle = 8;
        private const int StraightsPerRow = 60;
        private const int RowsPerBlock = 8;
        /// <summary>
        /// A row is 60 × 168 = 10080 mm long, and seven turns climb 7 × 2 × 438 = 6132 mm. Each
        /// pitch adds 2000 mm to those.
        /// </summary>
        private const double BlockPitchXMm = 12080.0;
        private const double BlockPitchYMm = 8132.0;
        private const int BlocksPerRow = 3;

        /// <summary>Generates a scene of exactly <paramref name="pieceCount"/> pieces.</summary>
        public static LayoutScene Generate(int pieceCount)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pieceCount);

            var pieces = new List<TrackPiece>(pieceCount);
            var block = 0;

            while (pieces.Count < pieceCount)
            {
                var column = block % BlocksPerRow;
                var row = block / BlocksPerRow;

                // A full block is 8 × 60 straights plus 7 × 8 curves = 536 pieces. The limit lets
                // the last block stop short, so the count comes out exact.
                EmitSerpentine(pieces, column * BlockPitchXMm, row * BlockPitchYMm, pieceCount);
                block++;
            }

            return new LayoutScene(pieces, realWorldLengthMm: 1000.0);
        }

        /// <summary>
        /// One block: rows of straights joined by serpentine semicircle turns,
        /// so the block is a railway yard's worth of track end to end.
        /// </summary>
        private static void EmitSerpentine(List<TrackPiece> pieces, double originX, double originY, int limit)
        {
            var position = new Point(originX, originY);
            double heading = 0;
            var turn = 1;

            for (var row = 0; row < RowsPerBlock && pieces.Count < limit; row++)
            {
                for (var i = 0; i < StraightsPerRow && pieces.Count < limit; i++)
                {
                    pieces.Add(EmitStraight(ref position, heading, PieceKind.Straight));
                }

                // There is no turn after the last row, so a block has 7 semicircles, not 8.
                if (row == RowsPerBlock - 1)
                {
                    break;
                }

                for (var i = 0; i < CurvesPerSemicircle && pieces.Count < limit; i++)
                {
                    pieces.Add(EmitCurve(ref position, ref heading, turn));
                }

                turn = -turn;
            }
        }

        private static TrackPiece EmitStraight(ref Point position, double heading, PieceKind kind)
        {
            var end = new Point(
                position.X + (StraightLengthMm * Math.Cos(heading)),
                position.Y + (StraightLengthMm * Math.Sin(heading)));
            var points = new[] { position, end };
            var bounds = TrackPiece.BoundsOf(points);

            // Each piece starts where the previous one ended, so the block is one continuous run.
            position = end;

            return new TrackPiece
            {
                Centreline = points,
                Kind = kind,
                Bounds = bounds,
            };
        }

        private static TrackPiece EmitCurve(ref Point position, ref double heading, int turn)
        {
            // Left-hand normal of the heading; a left turn bends towards it.
            var normalX = -Math.Sin(heading);
            var normalY = Math.Cos(heading);
            // The centre sits one radius along the left normal for turn = 1 and along the right
            // normal for turn = -1.
            var centre = new Point(
                position.X + (turn * CurveRadiusMm * normalX),
                position.Y + (turn * CurveRadiusMm * normalY));
            var swing = turn * CurveArcRadians;
            var points = new Point[CurveSamples + 1];

            // The bound is inclusive, so 6 samples give 7 points, the first at the start and the
            // last at the end.
            for (var i = 0; i <= CurveSamples; i++)
            {
                points[i] = Rotate(position, centre, swing * i / CurveSamples);
            }

            position = points[^1];
            // The heading moves by the same signed swing, so the next piece leaves along the
            // tangent.
            heading += swing;

            return new TrackPiece
            {
                Centreline = points,
                Kind = PieceKind.Curve,
                Bounds = TrackPiece.BoundsOf(points),
            };
        }

        private static Point Rotate(Point point, Point centre, double radians)
        {
            var sin = Math.Sin(radians);
            var cos = Math.Cos(radians);
            var dx = point.X - centre.X;
            var dy = point.Y - centre.Y;

            return new Point(
                centre.X + (dx * cos) - (dy * sin),
                centre.Y + (dx * sin) + (dy * cos));
        }
    }
}
