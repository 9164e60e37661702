// Licence job: the License component (ungated) driven as a user drives it, on one document. It
// is loaded with Register and Diagnose off (the first solve after loading never acts), then the
// inputs are set as given and it solves again, so a True is a rising edge and acts.
using Antlion.Shell;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

internal static partial class Jobs
{
    [Job("License")]
    private static void License(Args a)
    {
        var comp = new AntlionLicenseComponent();
        var doc = new GH_Document();
        doc.AddObject(comp, false);
        doc.NewSolution(false);
        ((Param_String)comp.Params.Input[0]).SetPersistentData(a.Text("Key", ""));
        ((Param_Boolean)comp.Params.Input[1]).SetPersistentData(a.Bool("Register", false));
        ((Param_Boolean)comp.Params.Input[2]).SetPersistentData(a.Bool("Diagnose", false));
        doc.NewSolution(false);
        Print("Status", comp.Params.Output[0].VolatileData.AllData(true).Select(g => g.ToString()));
        foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
            foreach (var m in comp.RuntimeMessages(level)) Console.WriteLine($"  [{level}] {m}");
    }
}
