/*
 * Builds a text listing of a patched method's instructions around the CodeMatcher's current
 * position and passes it to ModLog.Dump when DEBUG is on. Window is the guarded entry point and
 * catches any exception raised while formatting. Format clamps the cursor and window to the
 * method, tracks a running byte offset, and lays out one row per instruction. Describe supplies
 * each row's operand column with branch labels attached.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;

namespace DSP_Speed_and_Consumption_Tweaks.Utils
{
    /// <summary>
    /// Renders a method's IL around a patch's injection point for the {@link ModLog} dump file.
    ///
    /// Shows which instruction the matcher landed on (the ">>" marker) and the instructions either
    /// side of it. Gated behind {@link DSP_Speed_and_Consumption_Tweaks_Plugin#DEBUG}.
    /// </summary>
    internal static class IlDump
    {
        /// <summary>Instructions shown either side of the quarry. Generous enough that a regression
        /// reader can see the captured load / store / check / arithmetic / branch, not just the landing.</summary>
        internal const int Radius = 15;

        /// <summary>
        /// Emits the IL window around the matcher's cursor, for a call site's DEBUG dump.
        /// Cheap-guards on DEBUG, so ordinary play never touches the CodeMatcher.
        /// </summary>
        /// <param name="matcher">The patch's CodeMatcher (carried back by ref, not advanced).</param>
        /// <param name="site">The patched method's full name, e.g. "GameData.GameTickLogic".</param>
        /// <param name="label">Short tag for which step / anchor this dump is for, e.g. "smoker m/r".</param>
        internal static void Window(ref CodeMatcher matcher, string site, string label)
        {
            if (!DSP_Speed_and_Consumption_Tweaks_Plugin.DEBUG)
            {
                return;
            }

            try
            {
                // ModLog.Dump applies its own IsActive gate, so a listing built here is still
                // dropped silently if the log was disabled or never bound a plugin folder at Init.
                ModLog.Dump(Format(ref matcher, site, label));
            }
            catch (Exception e)
            {
                // Dump-only: never fail the patch over a formatting error.
                ModLog.Dump("## " + site + " [" + label + "] dump failed: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Formats the instruction window [cursor - Radius, cursor + Radius] clamped to the method's
        /// bounds, marking each line as the quarry (">>") or context. Operands render via ToString so
        /// method / field / type operands are named, not just offsets; branch labels are folded into
        /// their instruction so a reader sees where a branch target sits.
        /// </summary>
        internal static string Format(ref CodeMatcher matcher, string site, string label)
        {
            // Instructions() returns a list of the current method and does not move the matcher cursor.
            var instructions = matcher.Instructions();
            int count = instructions.Count;
            // An empty method gets only a one-line header with no table, because the clamping
            // below would otherwise produce a window from 0 to -1.
            if (count == 0)
            {
                return "## " + site + " [" + label + "] (empty method)";
            }

            // The quarry marker uses the clamped index, not raw Pos, so a cursor past the end
            // marks the last instruction: with count 10 and Pos 10, clamped is 9, and with Pos -1
            // it is 0.
            int cursor = matcher.Pos; // Pos == count when the cursor has run off the end
            int clamped = cursor < 0 ? 0 : (cursor >= count ? count - 1 : cursor);
            // Window bounds are clamped separately at each end; with count 100, clamped 5 gives
            // 0..20 and clamped 95 gives 80..99.
            int from = clamped - Radius < 0 ? 0 : clamped - Radius;
            int to = clamped + Radius > count - 1 ? count - 1 : clamped + Radius;
            // Only an initial capacity of about 48 characters per row plus header room; the
            // builder grows if rows are longer.
            var sb = new StringBuilder(48 * (to - from + 4));
            sb.Append("## ").Append(site)
                .Append(" [").Append(label).Append("] cursor=")
                .Append(clamped.ToString(CultureInfo.InvariantCulture)).Append('/')
                .Append(count.ToString(CultureInfo.InvariantCulture))
                .Append(" window=")
                .Append(from.ToString(CultureInfo.InvariantCulture)).Append("..")
                .Append(to.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("     pos  IL_off  opcode          operand\n");

            // The offset is accumulated from instruction 0 even for rows before the window, so the
            // IL_ column counts from the start of the method rather than from the window.
            int offset = 0;
            // The loop stops once it passes 'to'; instructions after the window are never visited.
            for (int i = 0; i < count && i <= to; i++)
            {
                var instruction = instructions[i];
                if (i >= from)
                {
                    sb.Append(i == clamped ? "  >> " : "     ")
                        .Append(i.ToString(CultureInfo.InvariantCulture).PadLeft(6))
                        .Append("  IL_").Append(offset.ToString("X4", CultureInfo.InvariantCulture))
                        .Append("  ").Append(instruction.opcode.Name.PadRight(14))
                        .Append("  ").Append(Describe(instruction))
                        .Append('\n');
                }
                // Each step adds the opcode's own Size and its operand's bytes, so the IL_ column
                // is the running sum of the sizes of all earlier instructions; e.g. a call is 1 + 4.
                offset += instruction.opcode.Size + instruction.opcode.OperandType switch
                {
                    OperandType.InlineNone => 0,
                    OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                    OperandType.InlineVar => 2,
                    OperandType.InlineI8 or OperandType.InlineR => 8,
                    OperandType.InlineSwitch => 4 + 4 * ((Array)instruction.operand).Length,
                    _ => 4,
                };
            }

            return sb.ToString();
        }

        /// <summary>Operand text, with any branch labels folded in - where a branch target sits is
        /// invisible in ToString alone, and it is the thing an IL reader looks at first.</summary>
        private static string Describe(CodeInstruction instruction)
        {
            // A null operand leaves the operand column blank, as for opcodes such as ret or
            // ldarg.0.
            // A Label prints only its type name, so labels are written as L plus their number,
            // the same on a branch and on its target.
            string operand = instruction.operand == null ? "" : instruction.operand is Label target ? "L" + target.GetHashCode() : instruction.operand.ToString();
            if (instruction.labels == null || instruction.labels.Count == 0)
            {
                return operand;
            }
            // Labels follow the operand in square brackets, comma separated, so a reader can see
            // which row a branch targets.
            return operand + " [" + string.Join(",", instruction.labels.Select(l => "L" + l.GetHashCode())) + "]";
        }
    }
}
