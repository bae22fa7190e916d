using System;
using System.Collections.Generic;
using System.Linq;

namespace Conductor.Ui.Editors.Rendering
{
    /// <summary>
    /// One row of the command palette: an id to dispatch, the words it is found
    /// by, and the key that does the same thing (teaching section 7.7 - capability
    /// plus a learning path to mastery).
    /// </summary>
    public readonly record struct PaletteEntry(
        string Id,
        string Title,
        string Keys = "",
        bool NeedsSelection = false);

    /// <summary>Decides what the command palette shows for what has been typed.</summary>
    public static class CommandPalette
    {
        /// <summary>How many lines the palette draws at most.</summary>
        public const int Shown = 16;

        /// <summary>
        /// The commands the editor can be asked for, by name: every capability is
        /// reachable from here without the mouse (section 8C.7 brief: every command
        /// the workstation offers, including navigation, zoom, layer toggles and
        /// file actions).
        /// </summary>
        private static readonly PaletteEntry[] All =
        {
            new("tool.select", "Select tool", "V"),
            new("tool.flex", "Flex tool - bend track between two ends", "F"),
            new("tool.shape", "Shape tool - drag a box, get a ring of track", "O"),
            new("tool.insulate", "Insulate tool - cut the rails at a joint", "B"),
            new("tool.signal", "Signal tool - stand a signal by the track", "S"),
            new("tool.board", "Baseboard - lay the boards the railway sits on", "W"),
            new("tool.template", "Ready-made track - yards, loops, throats", "Y"),
            new("tool.parallel", "Second line alongside, at a set spacing", "="),
            new("board.shape", "Shape the board - an L, or a corner off", "shift+W", NeedsSelection: true),
            new("select.straighten", "Straighten a hand-drawn run, ends held", "shift+T", NeedsSelection: true),
            new("shape.step", "Step the shape: oval, circle, oblong", "O"),
            new("flex.fit", "Fit flex to real, orderable library parts", "shift+F"),
            new("lay.mirror", "Mirror the piece about to be laid", "X"),
            new("lay.joinport", "Which end of the piece joins", "J"),
            new("lay.turn", "Turn the free-placement heading", "Q / E"),
            new("select.run", "Select the whole run of plain track", "C", NeedsSelection: true),
            new("select.similar", "Select every piece of the same kind", "A", NeedsSelection: true),
            new("select.name", "Name this selection", "shift+G", NeedsSelection: true),
            new("select.points", "Turn a straight into points", "P", NeedsSelection: true),
            new("select.blocks", "Cut this run into blocks", "N", NeedsSelection: true),
            new("select.delete", "Delete the selection", "Delete", NeedsSelection: true),
            new("join.worst", "Close the worst gap", "Ctrl+L"),
            new("join.all", "Close every gap within reach", "Ctrl+Shift+L"),
            new("join.reach", "Change how far a gap can be closed", "Ctrl+J"),
            new("edit.undo", "Undo the last edit", "Ctrl+Z"),
            new("edit.redo", "Redo", "Ctrl+Y"),
            new("view.fit", "Fit the whole layout to the window", "Home"),
            new("view.grid", "Show or hide the grid", "G"),
            new("view.minimap", "Show or hide the minimap", "M"),
            new("view.topology", "Show or hide the topology overlay", "T"),
            new("view.connectivity", "Light what the selection is joined to", "U"),
            new("view.sections", "Show or hide the sections", "L"),
            new("view.readout", "Show or hide the diagnostic readout", "`"),
            new("view.issues", "Show what the design review found", "I"),
            new("view.keys", "Show the key map", "F1"),
            new("file.new", "New, empty layout", "Ctrl+N"),
            new("file.open", "Open a layout", "Ctrl+O"),
            new("file.save", "Save the layout", "Ctrl+S"),
            new("mode.operate", "Switch to operating the railway", "Tab"),
        };

        /// <summary>
        /// Commands matching <paramref name="typed"/>, best first: whole words at
        /// a word start, then loose in-order letters, then anything else that
        /// contains the lot. Empty when nothing matches, which is still reachable
        /// (section 13). The user's tool first, then the rest: a new user should
        /// see the tool they chose at the top of a blank palette (section 7.3).
        /// </summary>
        public static IReadOnlyList<PaletteEntry> Matching(string typed, EditorTool tool, bool hasSelection)
        {
            // A null query counts as empty, and surrounding spaces are dropped, so typing only
            // spaces shows the same list as typing nothing.
            var query = (typed ?? string.Empty).Trim();
            var scored = new List<(PaletteEntry Entry, int Score)>();

            foreach (var entry in All)
            {
                // While nothing is selected, commands that act on a selection are left out
                // entirely rather than ranked lower.
                if (entry.NeedsSelection && !hasSelection)
                {
                    continue;
                }

                var score = Score(entry, query);

                // -1 means some letter of the query could not be found, in order, in the title, so
                // the entry is hidden.
                if (score < 0)
                {
                    continue;
                }

                if (Belongs(entry, tool))
                {
                    // The bonus of 6 outweighs one word-start hit (5), so a command of the current
                    // tool matching on one loose letter (1 + 6 = 7) passes another command's 5.
                    score += 6;
                }

                // With nothing typed the tools go first (section 7.3).
                if (query.Length == 0 && entry.Id.StartsWith("tool.", StringComparison.Ordinal))
                {
                    // With nothing typed every entry scores 1, so tool entries reach 101, the
                    // current tool's own commands 7, and the rest stay at 1.
                    score += 100;
                }

                scored.Add((entry, score));
            }

            // Equal scores fall back to the title, ignoring case, so the order stays the same
            // between keystrokes. Only the first 16 are kept.
            var ordered = scored
                .OrderByDescending(s => s.Score)
                .ThenBy(s => s.Entry.Title, StringComparer.OrdinalIgnoreCase)
                .Take(Shown)
                .Select(s => s.Entry);

            return [.. ordered];
        }

        private static int Score(PaletteEntry entry, string query)
        {
            // An empty query gives every entry the same score and leaves the ranking to Matching.
            if (query.Length == 0)
            {
                return 1;
            }

            var title = entry.Title;
            var score = 0;
            var at = 0;
            var wordStart = true;

            // Query letters must appear in the title in the same order, each found after the
            // previous one. Spaces in the query are skipped, so "fl fit" scores the same as
            // "flfit".
            foreach (var wanted in query)
            {
                if (wanted == ' ')
                {
                    continue;
                }

                var found = -1;

                for (var i = at; i < title.Length; i++)
                {
                    if (char.ToLowerInvariant(title[i]) == char.ToLowerInvariant(wanted))
                    {
                        found = i;
                        break;
                    }
                }

                if (found < 0)
                {
                    return -1;
                }

                // A word starts at the beginning of the title or after a space or a hyphen.
                wordStart = found == 0 || title[found - 1] == ' ' || title[found - 1] == '-';
                // A letter at a word start earns 5, one right after the previous match 3, and any
                // other 1. For example, "sel" against "Select tool" gives 5 + 3 + 3 = 11.
                score += wordStart ? 5 : found == at ? 3 : 1;
                at = found + 1;
            }

            return score;
        }

        /// <summary>
        /// Any tool without its own arm, including selecting, gets the select.* commands.
        /// </summary>
        private static bool Belongs(PaletteEntry entry, EditorTool tool) => tool switch
        {
            EditorTool.Track => entry.Id.StartsWith("lay.", StringComparison.Ordinal),
            EditorTool.Flex => entry.Id.StartsWith("flex.", StringComparison.Ordinal),
            EditorTool.Shape => entry.Id.StartsWith("shape.", StringComparison.Ordinal),
            EditorTool.Signal => entry.Id.StartsWith("signal.", StringComparison.Ordinal),
            EditorTool.Insulate => entry.Id.StartsWith("cut.", StringComparison.Ordinal),
            EditorTool.Board => entry.Id.StartsWith("board.", StringComparison.Ordinal),
            _ => entry.Id.StartsWith("select.", StringComparison.Ordinal),
        };
    }
}
