// Canvas utilities on one stand-in document: Input Panel, Slider Merge, Toggle Merge, Data Gate
// and Gate Switch are not gated and run as the host runs them. What a click, drag or typed value
// on the canvas calls is internal to the plug-in; CanvasAct calls it by name, as the attributes do.
using System.Globalization;
using System.Reflection;
using Antlion.Shell;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

internal static partial class Jobs
{
    private static void CanvasAct(object component, string handle, params object[] args) =>
        component.GetType().GetMethod(handle, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(component, args);

    private static IEnumerable<object> Carried(GH_Component c, int i = 0) =>
        c.Params.Output[i].VolatileData.AllData(true).Select(g => g?.ScriptVariable());

    // Field as its SolveInstance runs past the gate: the panel's values come in through
    // PanelIntake's wrap of the data access, and each value input is read as Field reads it.
    private sealed class FieldPastGate : AntlionFieldComponent
    {
        private static readonly MethodInfo Wrap = typeof(AntlionComponent).Assembly
            .GetType("Antlion.Shell.Panel.PanelIntake").GetMethod("Wrap", BindingFlags.Static | BindingFlags.NonPublic);
        internal readonly List<string> Seen = new();

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA = (IGH_DataAccess)Wrap.Invoke(null, new object[] { this, DA, "Panel Values" });
            for (int i = 0; i < Params.Input.Count; i++)
            {
                object v = Params.Input[i] switch
                {
                    Param_Number => Read(DA, i, 0.0),
                    Param_Integer => Read(DA, i, 0),
                    Param_Boolean => Read(DA, i, false),
                    Param_String => Read(DA, i, ""),
                    _ => null,
                };
                if (v != null) Seen.Add(Params.Input[i].Name + " = " + Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        private static T Read<T>(IGH_DataAccess da, int i, T v) { da.GetData(i, ref v); return v; }
    }

    // The panel as a saved document holds it: Field picked, each typed value under "Name#tier"
    // with its type (b, i, d or text). A value the port cannot take is left to the port's default.
    [Job("Input Panel")]
    private static int InputPanel(Args a)
    {
        var state = new GH_Chunk("Input Panel");
        var field = new AntlionFieldComponent();
        var unknown = a.Names.FirstOrDefault(n => !field.Params.Input.Any(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)));
        if (unknown != null) { Console.Error.WriteLine("No input named " + unknown); return 2; }
        state.SetString("antlion_panel_target", field.ComponentGuid.ToString());
        var typed = field.Params.Input.Select(p => p.Name).Where(a.Has).Select(n => (Name: n, Raw: a.Text(n, ""))).ToList();
        if (typed.Count == 0) typed = new() { ("Sport Mode", "RUGBY"), ("Focal Offset", "1200"), ("Rotate 90", "true") };
        state.SetInt32("antlion_panel_vcount", typed.Count);
        for (int i = 0; i < typed.Count; i++)
        {
            string raw = typed[i].Raw;
            state.SetString("antlion_panel_vk_" + i, typed[i].Name + "#0");
            state.SetString("antlion_panel_vt_" + i, bool.TryParse(raw, out _) ? "b"
                : double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? "d" : "s");
            state.SetString("antlion_panel_vv_" + i, raw);
        }
        var doc = new GH_Document();
        var panel = new AntlionInputPanelComponent();
        panel.Read(state);
        var past = new FieldPastGate();
        foreach (var o in new GH_Component[] { panel, field, past }) doc.AddObject(o, false);
        field.Params.Input.First(p => p.Name == "Panel Values").AddSource(panel.Params.Output[0]);
        past.Params.Input.First(p => p.Name == "Panel Values").AddSource(panel.Params.Output[0]);
        doc.NewSolution(false);

        Console.WriteLine("Input Panel");
        Print("Panel Values", Carried(panel).Single());
        Print("Field", field.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Print("Field past the gate reads", past.Seen);
        return 0;
    }

    // Slider Merge and Toggle Merge each feed a Data Gate; a Gate Switch sits beside them.
    private static (GH_Document Doc, AntlionSliderMergeComponent Sliders, AntlionToggleMergeComponent Toggles,
        AntlionDataGateComponent[] Gates, AntlionGateSwitchComponent Switch) Bench(Args a)
    {
        var doc = new GH_Document();
        var sliders = new AntlionSliderMergeComponent();
        var toggles = new AntlionToggleMergeComponent();
        var gates = new[] { new AntlionDataGateComponent(), new AntlionDataGateComponent() };
        var sw = new AntlionGateSwitchComponent();
        foreach (var o in new GH_Component[] { sliders, toggles, gates[0], gates[1], sw }) doc.AddObject(o, false);
        gates[0].Params.Input[0].AddSource(sliders.Params.Output[0]);
        gates[1].Params.Input[0].AddSource(toggles.Params.Output[0]);
        // Rows added with the + buttons, the range set in the settings dialog, values typed per row.
        int rows = a.Int("Rows", 3);
        for (int i = 1; i < rows; i++) { CanvasAct(sliders, "InsertRow", i); CanvasAct(toggles, "InsertRow", i); }
        CanvasAct(sliders, "SetRange", 0, a.Num("Min", 0), a.Num("Max", 10), a.Int("Digits", 0), a.Num("Min", 0));
        var values = a.Has("Value") ? a.Nums("Value") : new List<double> { 4, 2.6, 12 };
        for (int i = 0; i < values.Count && i < rows; i++) CanvasAct(sliders, "SetValueUndoable", i, values[i]);
        foreach (var r in a.Has("On") ? a.Nums("On") : new List<double> { 1, 3 }) CanvasAct(toggles, "ToggleState", (int)r - 1);
        doc.NewSolution(false);
        return (doc, sliders, toggles, gates, sw);
    }

    private static void PrintGates(string when, AntlionDataGateComponent[] gates) =>
        Print(when, gates.Select(g => $"{g.Message} [{string.Join(", ", Carried(g))}]"));

    [Job("Slider Merge")]
    private static void SliderMerge(Args a)
    {
        var b = Bench(a);
        Console.WriteLine("Slider Merge");
        Print("Rows", Carried(b.Sliders));
        CanvasAct(b.Sliders, "InsertOutput", 1);
        b.Doc.NewSolution(false);
        Print("Row 1 | Row 2", Enumerable.Range(0, 2).Select(i => Carried(b.Sliders, i).Single()));
    }

    [Job("Toggle Merge")]
    private static void ToggleMerge(Args a)
    {
        var b = Bench(a);
        Console.WriteLine("Toggle Merge");
        Print("Rows", Carried(b.Toggles));
    }

    [Job("Data Gate")]
    private static void DataGate(Args a)
    {
        var b = Bench(a);
        Console.WriteLine("Data Gate (sliders -> gate 1, toggles -> gate 2)");
        PrintGates("HOLD", b.Gates);
        CanvasAct(b.Gates[0], "FirePass");
        PrintGates("PASS on gate 1", b.Gates);
        CanvasAct(b.Sliders, "SetValueUndoable", 0, 9.0);
        PrintGates("slider D1 -> 9, held", b.Gates);
        CanvasAct(b.Gates[0], "FirePass");
        PrintGates("PASS on gate 1", b.Gates);
    }

    [Job("Gate Switch")]
    private static void GateSwitch(Args a)
    {
        var b = Bench(a);
        Console.WriteLine("Gate Switch (sliders -> gate 1, toggles -> gate 2)");
        PrintGates("HOLD", b.Gates);
        CanvasAct(b.Switch, "ToggleLive");
        PrintGates("LIVE", b.Gates);
        CanvasAct(b.Toggles, "ToggleState", 1);
        PrintGates("toggle D2 flipped", b.Gates);
        CanvasAct(b.Switch, "ToggleLive");
        CanvasAct(b.Sliders, "SetValueUndoable", 0, 9.0);
        PrintGates("HOLD, slider D1 -> 9", b.Gates);
        b.Doc.UndoUtil.Records.Last(r => r.Action != null).Action.Undo(b.Doc);
        b.Doc.NewSolution(false);
        PrintGates("undo HOLD", b.Gates);
    }
}
