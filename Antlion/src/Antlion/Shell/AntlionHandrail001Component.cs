/*
 * Implements a Grasshopper component that reads stand sections plus per-tier barrier and
 * wheelchair settings, passes them to HandrailLogic.RunHandrail001, and publishes the sections,
 * curves and guides it returns. Before any input is read, DA is wrapped so a Panel Values bundle
 * can supply values. At solve time, inputs and outputs are located by parameter name, not by fixed
 * index. Items that are not StandSection objects are dropped and reported in a warning. A one-line
 * Debug text records assembly identity, counts, timing, wheelchair lines and any exception, and it
 * is the only output written when the computation throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Antlion.Contract;
using Antlion.Logic;
using SynoFen.Licensing;
namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionHandrail001Component : AntlionComponent
    {
        public AntlionHandrail001Component()
            : base("Section Plus", "Section Plus", Contract.Desc.Wrap("Adds the things a bare section does not have: the front barrier or handrail, accessible (wheelchair) rows, and the sightline check over the barrier. Sits between Section and Stand 2D — pure section geometry stays in Section."), "Antlion", "Bowl") { }

        /// <summary>
        /// Secondary exposure places the component in the second group of its tab panel, not the
        /// first.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The pManager indices used to mark inputs optional follow registration order, so
            // inserting or reordering an input means updating each index; Panel Values sits at
            // index 9.
            pManager.AddGenericParameter("Stand Sections", "SSD", "The sections to add barriers to, from Section. One branch per tier", GH_ParamAccess.list); pManager[0].Optional = true;
            pManager.AddNumberParameter("Solid Heights", "Solid H", "Height of the solid barrier above the front tread - one per tier (default " + Contract.Units.NormText(600.0, 24.0) + ")", GH_ParamAccess.list, Contract.Units.Norm(600.0, 24.0)); pManager[1].Optional = true;
            // Unlike Solid Heights, this input and Solid Skirts register no default, so with
            // nothing wired they reach the logic as empty lists.
            pManager.AddNumberParameter("Solid Thicknesses", "Solid T", "Thickness of the solid barrier - one per tier (default " + Contract.Units.NormText(150.0, 6.0) + ")", GH_ParamAccess.list); pManager[2].Optional = true;
            pManager.AddNumberParameter("Solid Skirts", "Skirt", "How far the barrier drops below the front tread, hiding the slab edge - one per tier. 0 = none (default 0)", GH_ParamAccess.list); pManager[3].Optional = true;
            pManager.AddNumberParameter("Min C Over Rail", "Min C Ovr", Desc.Wrap($"Smallest C-value over the barrier top. Below this the front row cannot see past it. Leave it empty to use the value each tier was designed for (Auto Section Minimum C-Values; {Units.NormText(90.0, 3.5)} if the section has none)"), GH_ParamAccess.item); pManager[4].Optional = true;
            pManager.AddBooleanParameter("Wheelchair Tiers", "♿ Tiers", "Per-tier toggle marking the top row as the accessible (wheelchair) row. Empty = all off (default false)", GH_ParamAccess.list); pManager[5].Optional = true;
            // Not marked optional, but the registered default of false means an unwired input
            // still yields a value.
            pManager.AddBooleanParameter("Wheelchair Merge", "♿ Merge", "Level the top 2 rows of every wheelchair tier. The section does not change - see Wheelchair Section Profiles (default false)", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Wheelchair Eye Vertical Offset", "♿ Eye V", Desc.Wrap($"Eye height above the platform for a wheelchair user. {Units.NormText(1150.0, 45.0)} follows EN 13200-1, measured from the floor - a seated spectator's {Units.NormText(1200.0, 48.0)} is measured the same way but includes the seat. Set your own if your code says otherwise"), GH_ParamAccess.item, Antlion.Logic.HandrailLogic.WcEyeVerticalDefault);
            pManager.AddNumberParameter("Wheelchair Eye Horizontal Offset", "♿ Eye H", Desc.Wrap("How far back from the nosing a wheelchair user's eye sits. Leave it at -1 to use the same value as a seated spectator, which is what Section already applied"), GH_ParamAccess.item, -1.0);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item); pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance finds these outputs through the exact name strings passed to SetOut,
            // so renaming one here without updating that call leaves the output empty.
            pManager.AddGenericParameter("Stand Sections", "SSD ⊞", "The same sections back, with the barrier and accessible rows written in", GH_ParamAccess.list);
            pManager.AddCurveParameter("Handrail Sections", "Rails", "The barrier itself, one closed section curve per tier", GH_ParamAccess.list);
            pManager.AddCurveParameter("Section Profiles", "Profile", "Tread-top stepped line after the front row was pulled back for the barrier", GH_ParamAccess.list);
            pManager.AddCurveParameter("Closed Profiles", "Closed", "The closed profile rebuilt after the barrier pull-back. Wire into Stand", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Guide Geometry", "Guides", "The lines behind the barrier check - top point, sightline and where they meet", GH_ParamAccess.list);
            pManager.AddCurveParameter("Wheelchair Section Profiles", "♿ Prof", "Tread-top line through an accessible platform, one per wheelchair tier. The tier's own section is unchanged", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns before any input is read when the gate reports the component blocked, so
            // every output stays unset for that solve.
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // DA is replaced before any read, so every later GetData and TryGiven call goes
            // through the PanelIntake wrapper, which is how the panel bundle can supply values.
            DA = Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            string contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
            // Counts loaded assemblies that share the Contract assembly's name. The count is
            // reported as contract=N in Debug, and a value above 1 means more than one copy with
            // that name is loaded.
            int contractCount = System.Linq.Enumerable.Count(System.AppDomain.CurrentDomain.GetAssemblies(), asm => string.Equals(asm.GetName().Name, contractAsm, StringComparison.Ordinal));

            var standSections = new List<Contract.StandSection>();
            {
                var sectionGoos = new List<Grasshopper.Kernel.Types.IGH_Goo>();
                int rawCount = 0, emptySlots = 0;
                var rawTypes = new List<string>();
                // If GetDataList fails, standSections stays empty and the logic runs with no
                // sections.
                if (DA.GetDataList(0, sectionGoos))
                {
                foreach (var entry in sectionGoos)
                {
                    rawCount++;
                    // ScriptVariable unwraps the goo. Example: five items holding three sections,
                    // one null and two of another type end as three sections, emptySlots=1, and
                    // two TypeName entries.
                    object obj = entry?.ScriptVariable();
                    if (obj is Contract.StandSection c0) standSections.Add(c0);
                    else if (obj == null) emptySlots++;
                    else rawTypes.Add(entry.TypeName);
                }
                }

                var solidHeights = new List<double>();
                { int idx = IndexOfInput("Solid Heights"); if (idx >= 0) DA.GetDataList(idx, solidHeights); }
                var solidThicknesses = new List<double>();
                { int idx = IndexOfInput("Solid Thicknesses"); if (idx >= 0) DA.GetDataList(idx, solidThicknesses); }
                var solidSkirts = new List<double>();
                { int idx = IndexOfInput("Solid Skirts"); if (idx >= 0) DA.GetDataList(idx, solidSkirts); }
                // minC stays null unless TryGiven reports a value, so an unwired, unfilled input
                // reaches the logic as null rather than as a number.
                double? minC = null;
                { int idx = IndexOfInput("Min C Over Rail"); { double givenMinC; if (idx >= 0 && Antlion.Shell.Panel.PanelIntake.TryGiven(this, DA, idx, Antlion.Shell.Panel.PanelIntake.LegacyMinC, out givenMinC)) minC = givenMinC; } }
                var wheelchairTiers = new List<bool>();
                { int idx = IndexOfInput("Wheelchair Tiers"); if (idx >= 0) DA.GetDataList(idx, wheelchairTiers); }
                bool wheelchairMerge = false;
                { int idx = IndexOfInput("Wheelchair Merge"); if (idx >= 0) DA.GetData(idx, ref wheelchairMerge); }
                // Starts at the same constant used as the registered default, so a skipped read
                // and an unwired input give the same eye height.
                double wheelchairEyeVerticalOffset = Antlion.Logic.HandrailLogic.WcEyeVerticalDefault;
                { int idx = IndexOfInput("Wheelchair Eye Vertical Offset"); if (idx >= 0) DA.GetData(idx, ref wheelchairEyeVerticalOffset); }
                // The -1 starting value matches the registered default, which the input
                // description treats as "use the seated value".
                double wheelchairEyeHorizontalOffset = -1.0;
                { int idx = IndexOfInput("Wheelchair Eye Horizontal Offset"); if (idx >= 0) DA.GetData(idx, ref wheelchairEyeHorizontalOffset); }

                var standSectionsOut = new List<Contract.StandSection>();
                var handrailSections = new List<Curve>();
                var sectionProfiles = new List<Curve>();
                var closedProfiles = new List<Curve>();
                var wheelchairSectionProfiles = new List<Curve>();
                var guides = new List<GeometryBase>();
                var warnings = new List<Contract.Warning>();
                var dbg = new List<string>();

                // ok is set only after the logic call and the wheelchair summary both finish.
                // exMsg stays "none" in the Debug text unless an exception is caught.
                bool ok = false;
                string exMsg = "none";
                string wcSummary = "";
                var computeWatch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    (standSectionsOut, sectionProfiles, closedProfiles, handrailSections, guides, wheelchairSectionProfiles, dbg, warnings) =
                        HandrailLogic.RunHandrail001(
                            standSections,
                            solidHeights,
                            solidThicknesses,
                            solidSkirts,
                            minC,
                            wheelchairTiers,
                            wheelchairMerge,
                            wheelchairEyeVerticalOffset,
                            wheelchairEyeHorizontalOffset);
                    // Gathers debug lines containing " WC:" into one " ; "-joined summary. The
                    // inner catch keeps a summary failure from skipping ok = true and discarding a
                    // successful result.
                    try { var wcHits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(dbg, s => s.Contains(" WC:")), s => s.Trim())); if (wcHits.Count > 0) wcSummary = " | " + string.Join(" ; ", wcHits); } catch (Exception wce) { wcSummary = " | wc_summary=FAIL:" + wce.GetType().Name; }
                    ok = true;
                }
                catch (Exception ex) { exMsg = ex.GetType().Name + ": " + ex.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exMsg)); }
                computeWatch.Stop();
                double computeMs = computeWatch.Elapsed.TotalMilliseconds;

                // dropped counts both null and foreign items. Example: 5 raw items with 1 null and
                // 2 of one foreign type give "3 of 5 … (1 empty, 2 <type>)".
                int dropped = emptySlots + rawTypes.Count;
                if (dropped > 0)
                {
                    var parts = new System.Collections.Generic.List<string>();
                    if (emptySlots > 0) parts.Add(emptySlots.ToString() + " empty");
                    foreach (var tg in System.Linq.Enumerable.GroupBy(rawTypes, t => t)) parts.Add(System.Linq.Enumerable.Count(tg).ToString() + " " + tg.Key);
                    // Inserted at position 0 so this warning comes first. It is only surfaced in
                    // the ok branch, but its count still appears in the raw counts.
                    warnings.Insert(0, new Warning {
                        level = "WARNING",
                        code = "H003",
                        message = dropped + " of " + rawCount + " Stand Sections item(s) are not stand sections and were left out (" + string.Join(", ", parts) + "). " +
                            "Tiers are counted from the " + standSections.Count + " that remain, so per-tier values line up with those."
                    });
                }
                string debug;
                if (ok)
                {
                    // Each section is wrapped in GH_ObjectWrapper so generic downstream parameters
                    // receive the object itself, which ScriptVariable unwraps again on the input
                    // side.
                    var sectionsOut = new System.Collections.Generic.List<Grasshopper.Kernel.Types.GH_ObjectWrapper>();
                    foreach (var s in standSectionsOut) sectionsOut.Add(new Grasshopper.Kernel.Types.GH_ObjectWrapper(s));
                    SetOut("Stand Sections", sectionsOut);
                    SetOut("Handrail Sections", handrailSections);
                    SetOut("Section Profiles", sectionProfiles);
                    SetOut("Closed Profiles", closedProfiles);
                    SetOut("Guide Geometry", guides);
                    SetOut("Wheelchair Section Profiles", wheelchairSectionProfiles);
                    // For example, three sections with three rails give "3 rails=3".
                    string runSummary = standSectionsOut.Count.ToString() + " rails=" + handrailSections.Count.ToString();
                    var surfaceMsgs = new System.Collections.Generic.List<object>(warnings);
                    // Warnings come first, followed by debug lines prefixed "[INFO]". Lines
                    // containing " WC:" are left out here because wcSummary already carries them.
                    foreach (var dbgMsg in dbg) if (!dbgMsg.Contains(" WC:")) surfaceMsgs.Add("[INFO] " + dbgMsg.Trim());
                    string warningSummary = Diag.SurfaceInfo(this, surfaceMsgs);
                    // Fields are " | "-separated: infrastructure, sections, warnings, compute_ms
                    // with one decimal, the optional wheelchair summary, and the exception.
                    debug = BuildInfra(contractCount) + " | sections=" + runSummary + " | warnings=" + warningSummary + " | compute_ms=" + computeMs.ToString("F1") + wcSummary + " | exception=" + exMsg;
                }
                else
                {
                    // Reports sections=0 and skips warning surfacing, because the logic produced
                    // no usable results.
                    debug = BuildInfra(contractCount) + " | sections=0 | warnings=SKIP(exception) | compute_ms=" + computeMs.ToString("F1") + " | exception=" + exMsg;
                }
                int diagIdx = IndexOfOutput("Debug");
                // Debug is written in both branches, so the diagnostic line is available even when
                // the computation failed.
                if (diagIdx >= 0) Diag.SetDebug(DA, diagIdx, debug);
            }

            // A linear search that returns the first input whose Name matches exactly, or -1.
            // Names are compared case-sensitively as plain strings.
            int IndexOfInput(string nm)
            {
                for (int idx = 0; idx < Params.Input.Count; idx++)
                {
                    if (Params.Input[idx].Name == nm) return idx;
                }
                return -1;
            }

            // Sets the first output whose name matches; when no name matches, it returns without
            // setting anything and raises no message.
            void SetOut(string nm, System.Collections.IEnumerable values)
            {
                for (int idx = 0; idx < Params.Output.Count; idx++)
                {
                    if (Params.Output[idx].Name == nm)
                    {
                        DA.SetDataList(idx, values);
                        return;
                    }
                }
            }

            int IndexOfOutput(string nm)
            {
                for (int idx = 0; idx < Params.Output.Count; idx++)
                {
                    if (Params.Output[idx].Name == nm) return idx;
                }
                return -1;
            }
        }

        /// <summary>
        /// Builds the leading part of the Debug text from the component id, the contract assembly
        /// count and the logic assembly's module id.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            // ToString("N") gives 32 hex digits without hyphens, and the first 8 are kept as a
            // short tag showing which logic build is loaded.
            string logicMvid = typeof(Antlion.Logic.HandrailLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return "[" + Diag.CompId(this) + " (ANTLION-HANDRAIL-001)] mode=static | contract=" + contractCount.ToString() + " | logic=HandrailLogic | asm_mvid=" + logicMvid;
        }

        /// <summary>
        /// Loads the icon by the key "bowl-section-plus".
        /// </summary>
        protected override Bitmap Icon => IconLoader.Load("bowl-section-plus");
        /// <summary>
        /// Grasshopper identifies this component type in saved documents by this GUID, so changing
        /// it stops existing definitions from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b2c3d4e5-1f20-4314-8607-181920212223");
    }
}
