/*
 * Grasshopper component that gathers tier, tread, riser and sightline inputs, passes them all to
 * Section001Logic.RunSection001 in one call, and publishes what comes back. Inputs and outputs are
 * looked up by name rather than by position, and any lookup that finds nothing is skipped. Every
 * read goes through an accessor wrapped for the Panel Values input. Results sit in local lists
 * that stay empty if the logic throws. Per-tier treads and risers are flattened into value lists
 * with matching tier-index lists, then built into one branch per tier. Timing, counts and any
 * exception text end up in a single Debug string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Antlion.Shell
{
    /// <summary>
    /// The automatic stand: build the whole stand from numbers. Section
    /// works out the risers for you - you give it the treads and the minimum
    /// C-value and it raises each step by the least it takes to clear that
    /// C-value. Bake its tread_lines to fine-tune by hand in Section, then hand
    /// those over.
    /// </summary>
    [SynoFen.Licensing.LicenseGated("antlion.core")]
    public class AntlionSection001Component : AntlionComponent
    {
        /// <inheritdoc/>
        public AntlionSection001Component() : base("Auto Section", "Auto Section", Desc.Wrap("Works out the risers for you. Give it the tread depths and the minimum C-value you want to hold, and it raises each step by the smallest Riser Step increment that still clears that C-value - the shallowest bowl that meets the target. The front row starts on the base line - the start line as the axes facet it - so wire the same field, focal point and Base Line that Section takes. Bake tread_lines if you want to fine-tune the steps by hand in Section afterwards."), "Antlion", "Bowl") { }

        /// <inheritdoc/>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <inheritdoc/>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field", "The field, straight from Field. Supplies the focal point", GH_ParamAccess.item);
            pManager.AddPointParameter("Focal Point", "Focal", "Aim the sightlines somewhere else. Wired here it wins over Field Info", GH_ParamAccess.item);
            pManager.AddCurveParameter("Base Line", "Base", "The faceted line the stand is built on. Its outward normal sets which way it faces", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Rows Per Tier", "Rows", "How many steps each tier has, front row included - one per tier. Two is the minimum (no default - you set this)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Front Treads", "Front T", "Depth of the front step - one per tier. This is usually the deep one (no default - you set this)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Other Treads", "Other T", "Depth of every step above the front one - one per tier (no default - you set this)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tier Step Back", "Step Back", "How far the tier behind starts back from the outer end of the last tread below, on its top surface - one per gap between tiers. Negative reaches out over it (no default - you set this)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tier Step Up", "Step Up", "How high the tier behind starts above the outer end of the last tread below, on its top surface - one per gap between tiers (no default - you set this)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Minimum C-Values", "Min C", $"The C-value every row must hold - one per tier, or one for all (default {Units.NormText(90, 3.5)})", GH_ParamAccess.list);
            pManager.AddNumberParameter("Minimum Riser", "Min Rise", $"Shallowest riser to build. Front rows needing less get raised to it (default {Units.NormText(150, 6)})", GH_ParamAccess.item, Units.Norm(150, 6));
            pManager.AddNumberParameter("Maximum Riser", "Max Rise", $"Tallest riser to build. Rows needing more get capped and warned. 0 = no cap (default {Units.NormText(540, 21)})", GH_ParamAccess.item, Units.Norm(540, 21));
            pManager.AddNumberParameter("Eye Horizontal Offset", "Eye H", $"How far back from the nosing a seated spectator's eye sits (default {Units.NormText(150, 6)})", GH_ParamAccess.item, Units.Norm(150, 6));
            pManager.AddNumberParameter("Eye Vertical Offset", "Eye V", $"Eye height above the tread, seated spectator (default {Units.NormText(1200, 48)})", GH_ParamAccess.item, Units.Norm(1200, 48));
            pManager.AddNumberParameter("First Tread Height", "First H", "Height of the first step above field level. Unwired = sit it on the base line", GH_ParamAccess.item);
            pManager.AddNumberParameter("Start Distance", "Start D", "How far the first step sits in front of the focal point. Used only when Base Line is unwired", GH_ParamAccess.item);
            pManager.AddNumberParameter("Slab Thickness", "Slab T", $"Thickness of the stand slab. Set it once here - everything downstream reads it (default {Units.NormText(150, 6)})", GH_ParamAccess.item, Units.Norm(150, 6));
            pManager.AddNumberParameter("Riser Step", "Rise Stp", $"Risers round up to a whole multiple of this, so they set out on site (default {Units.NormText(10, 0.5)})", GH_ParamAccess.item, Units.Norm(10, 0.5));
            pManager.AddBooleanParameter("Flip X", "Flip X", Desc.Wrap("Fold the section onto the other side of its own line in plan. It lies on the base line facing away from the focal point either way - true just puts it clear of whatever it overlaps (default false)"), GH_ParamAccess.item, false);
            // Indices follow registration order: 13 and 14 are First Tread Height and Start
            // Distance, and 0 to 8 are the field, focal, base line and per-tier lists. Inputs 9 to
            // 12 and 15 to 17 are not marked here; they were registered with default values.
            // Reordering the registrations above silently shifts which inputs these index-based
            // flags touch.
            for (int i = 13; i <= 14; i++) pManager[i].Optional = true;
            for (int i = 0; i <= 2; i++) pManager[i].Optional = true;
            for (int i = 4; i <= 5; i++) pManager[i].Optional = true;
            pManager[3].Optional = true;
            for (int i = 6; i <= 8; i++) pManager[i].Optional = true;
            // Panel Values is registered after the flag loops, so it lands at index 18. That is
            // why the next line marks pManager[18] rather than reusing one of the loops.
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[18].Optional = true;
        }

        /// <inheritdoc/>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Stand Sections", "SSD ⊞", "One section object per tier - rows, eye points, profiles. Wire into Stand 2D", GH_ParamAccess.list);
            pManager.AddCurveParameter("Tread Lines", "Treads", "One branch per tier. Bake these and feed Section to move steps by hand", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Riser Heights", "Risers", "One branch per tier. Always a whole multiple of Riser Step. The last row of a tier has none", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Section Profiles", "Profile", "The stepped line along the tread tops, one per tier. Open curve, for preview", GH_ParamAccess.list);
            pManager.AddCurveParameter("Closed Profiles", "Closed", "The closed profile per tier - what Stand sweeps into a solid", GH_ParamAccess.list);
            pManager.AddPointParameter("Eye Points", "Eye Pts", "Eye point of every row, all tiers - the points the C-value check uses", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        /// <inheritdoc/>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Linear search of the inputs by Name, returning the first match or -1. Each read
            // below checks for -1 and skips the input, so a renamed or removed parameter keeps its
            // local default instead of throwing.
            int Ii(string name)
            {
                for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == name) return i;
                return -1;
            }
            // Output counterpart of Ii. IndexOfOutputParam gives -1 for an unknown name, and every
            // SetData call below is guarded on a non-negative index.
            int O(string name) => Params.IndexOfOutputParam(name);
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // From here on, DA is the accessor returned for the Panel Values input, so every
            // GetData and GetDataList below reads through it rather than through the original
            // accessor.
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");

            FieldInfo? field = null; Point3d? focalPoint = null; Curve? baseLine = null;
            var front = new List<double>(); var other = new List<double>();
            var rows = new List<int>(); var stepBack = new List<double>(); var stepUp = new List<double>(); var minC = new List<double>();
            // These starting values match the registered defaults. They stay in force when the
            // named input can't be found.
            double minRise = Units.Norm(150, 6), maxRise = Units.Norm(540, 21), eyeH = Units.Norm(150, 6), eyeV = Units.Norm(1200, 48), slab = Units.Norm(150, 6);
            // Left null unless a value is actually read. Null is how the logic is told that First
            // Tread Height is unwired (sit on the base line) and that Start Distance is absent.
            double? firstH = null, startD = null;
            bool flipX = false; double riserStep = Section001Logic.RiserStepDefault;
            // Unwrap strips the goo. The as-cast leaves field null for anything that isn't a
            // FieldInfo, so a wrong object wired here behaves like an unwired input.
            int i0 = Ii("Field Info"); if (i0 >= 0) { IGH_Goo? g = null; if (DA.GetData(i0, ref g)) field = Unwrap(g) as FieldInfo; }
            // Starts from Point3d.Unset and keeps the point only if it was read and IsValid. An
            // unset point therefore leaves focalPoint null rather than passing an invalid location
            // on to the logic.
            i0 = Ii("Focal Point"); { var p = Point3d.Unset; if (i0 >= 0 && DA.GetData(i0, ref p) && p.IsValid) focalPoint = p; }
            i0 = Ii("Base Line"); { Curve? c = null; if (i0 >= 0 && DA.GetData(i0, ref c)) baseLine = c; }
            i0 = Ii("Front Treads"); if (i0 >= 0) DA.GetDataList(i0, front);
            i0 = Ii("Other Treads"); if (i0 >= 0) DA.GetDataList(i0, other);
            i0 = Ii("Rows Per Tier"); if (i0 >= 0) DA.GetDataList(i0, rows);
            i0 = Ii("Tier Step Back"); if (i0 >= 0) DA.GetDataList(i0, stepBack);
            i0 = Ii("Tier Step Up"); if (i0 >= 0) DA.GetDataList(i0, stepUp);
            i0 = Ii("Minimum C-Values"); if (i0 >= 0) DA.GetDataList(i0, minC);
            i0 = Ii("Minimum Riser"); if (i0 >= 0) DA.GetData(i0, ref minRise);
            i0 = Ii("Maximum Riser"); if (i0 >= 0) DA.GetData(i0, ref maxRise);
            i0 = Ii("Eye Horizontal Offset"); if (i0 >= 0) DA.GetData(i0, ref eyeH);
            i0 = Ii("Eye Vertical Offset"); if (i0 >= 0) DA.GetData(i0, ref eyeV);
            i0 = Ii("First Tread Height"); { double d = 0; if (i0 >= 0 && DA.GetData(i0, ref d)) firstH = d; }
            i0 = Ii("Start Distance"); { double d = 0; if (i0 >= 0 && DA.GetData(i0, ref d)) startD = d; }
            i0 = Ii("Slab Thickness"); if (i0 >= 0) DA.GetData(i0, ref slab);
            flipX = false;
            i0 = Ii("Flip X"); if (i0 >= 0) DA.GetData(i0, ref flipX);
            i0 = Ii("Riser Step"); if (i0 >= 0) DA.GetData(i0, ref riserStep);

            // "none" is the marker for a clean run. The warning surfacing step and the exception
            // field of the Debug string both test against it.
            string exc = "none";
            List<StandSection> sections = new();
            List<AutoTierResult> raw = new();
            List<Curve> tierLines = new(), profiles = new();
            List<Point3d> eyes = new();
            List<string> infos = new();
            var warnings = new List<Warning>();
            double computeMs = 0.0;
            string perfString = "perf_ms: n/a";
            var compute = Stopwatch.StartNew();
            // Results are assigned only if the call returns. If it throws, every list keeps its
            // empty starting value, so all outputs are still set, just with empty data, alongside
            // the error message.
            try
            {
                (sections, raw, tierLines, profiles, eyes, infos, warnings, perfString) = Section001Logic.RunSection001(
                    field, focalPoint, baseLine, front, other, rows, stepBack, stepUp, minC,
                    minRise, maxRise, eyeH, eyeV, firstH, startD, slab, flipX, riserStep);
            }
            catch (Exception ex)
            {
                exc = $"{ex.GetType().Name}: {ex.Message}";
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {exc}"));
            }
            compute.Stop();
            // computeMs covers only the logic call and the exception handling. The later wrap
            // timer separately covers surfacing warnings and setting the outputs.
            computeMs = compute.Elapsed.TotalMilliseconds;
            long wrapStart = Stopwatch.GetTimestamp();
            // Warnings and info notes are merged into one list, with infos tagged "[INFO]", so
            // they can be surfaced together. After an exception they are not surfaced, and the
            // Debug string records SKIP(exception) instead.
            var all = new List<object>(warnings);
            foreach (string n in infos) all.Add($"[INFO] {n}");
            string warningsInfo = exc == "none" ? Diag.SurfaceInfo(this, all) : "SKIP(exception)";
            int oi;
            if ((oi = O("Stand Sections")) >= 0) DA.SetDataList(oi, Wrap(sections));
            if ((oi = O("Eye Points")) >= 0) DA.SetDataList(oi, eyes);
            // The third tuple element, tierLines, feeds Section Profiles, and the fourth,
            // profiles, feeds Closed Profiles.
            if ((oi = O("Section Profiles")) >= 0) DA.SetDataList(oi, tierLines);
            if ((oi = O("Closed Profiles")) >= 0) DA.SetDataList(oi, profiles);
            // one tree branch per tier - the flat tread and riser lists carry
            // their tier index alongside
            int nTiers = raw.Count == 0 ? 0 : Math.Max(raw.Max(x => x.tier_index) + 1, Section001Logic.TierCountOf(front, other, rows));
            // Each value list and its tier list grow together one item at a time, so index k of
            // treadTier names the tier of treadLines[k]. The same holds for the riser pair, and
            // TierTree receives them as matched pairs.
            var treadLines = new List<Curve>(); var treadTier = new List<int>();
            var riserH = new List<double>(); var riserTier = new List<int>();
            foreach (AutoTierResult r in raw)
            {
                foreach (Curve c in r.tread_lines) { treadLines.Add(c); treadTier.Add(r.tier_index); }
                foreach (double h in r.risers) { riserH.Add(h); riserTier.Add(r.tier_index); }
            }
            if ((oi = O("Tread Lines")) >= 0) DA.SetDataTree(oi, TierTree.Curves(treadLines, treadTier, nTiers));
            if ((oi = O("Riser Heights")) >= 0) DA.SetDataTree(oi, TierTree.Numbers(riserH, riserTier, nTiers));
            perfString += " wrap=";
            // Converts raw Stopwatch ticks to milliseconds using Stopwatch.Frequency. F0 then
            // rounds the result to whole milliseconds before it is appended to perfString.
            double wrapMs = (Stopwatch.GetTimestamp() - wrapStart) * 1000.0 / Stopwatch.Frequency;
            perfString += wrapMs.ToString("F0");

            // Logic-assembly MVID, not our own plugin's.
            string logicMvid = typeof(Section001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

            // clamped reports total rows raised to Minimum Riser and total rows capped at Maximum
            // Riser, summed over all tiers. short_c sums the rows counted below their minimum
            // C-value.
            string dbg = Diag.CheckUnits(this)
                + " | [" + Diag.CompId(this) + " (ANTLION-SECTION-001)]"
                + $" mode=static | logic=Section001Logic+Section002Logic | asm_mvid={logicMvid}"
                + $" | focal={Section001Logic.FocalSource(field, focalPoint)}"
                + $" | sections={sections.Count}"
                + $" | risers={riserH.Count}"
                + $" | clamped={raw.Sum(x => x.clamped_min)}/{raw.Sum(x => x.clamped_max)}"
                + $" | short_c={raw.Sum(x => x.below_min_c)}"
                + $" | warnings={warningsInfo}"
                + $" | compute_ms={computeMs:F1}"
                + $" | {perfString}"
                + $" | exception={exc}";

            if ((oi = O("Debug")) >= 0) Diag.SetDebug(DA, oi, dbg);
        }

        /// <summary>
        /// Puts each section object inside a GH_ObjectWrapper so that arbitrary objects can travel
        /// through the generic Stand Sections output.
        /// </summary>
        private static List<GH_ObjectWrapper> Wrap(IEnumerable<object> seq)
        {
            var o = new List<GH_ObjectWrapper>();
            foreach (var x in seq) o.Add(new GH_ObjectWrapper(x));
            return o;
        }

        /// <summary>
        /// Null stays null, and a GH_ObjectWrapper gives back its payload. Any other goo gives its
        /// ScriptVariable, or the goo itself if that call throws, so the caller's as-cast simply
        /// yields null for non-matching types.
        /// </summary>
        private static object? Unwrap(IGH_Goo? g)
        {
            if (g is null) return null;
            if (g is GH_ObjectWrapper w) return w.Value;
            try { return g.ScriptVariable(); } catch { return g; }
        }

        /// <inheritdoc/>
        protected override Bitmap? Icon => IconLoader.Load("bowl-auto-section");
        /// <inheritdoc/>
        public override Guid ComponentGuid => new Guid("002e49b6-0b65-4273-ad6c-f06ca6d2e06b");
    }
}
