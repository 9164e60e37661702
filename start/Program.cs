// The start: a short example program that does the host's part for the plug-in and no more.
// It loads Antlion.dll as Grasshopper would (the GH_AssemblyInfo class and every GH_Component
// type). With no arguments it lists the components; with a component's name and Input=value
// pairs it puts that component on a document, sets its inputs, solves, and prints its outputs
// and runtime messages. "job NAME ..." runs a job behind the licence gate (Jobs.cs).
using System.Drawing;
using System.Globalization;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

internal static class Program
{
    private static int Main(string[] args)
    {
        var asm = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Antlion.dll"));
        var info = (GH_AssemblyInfo)Activator.CreateInstance(asm.GetTypes().First(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract));
        var components = asm.GetTypes()
            .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (GH_Component)Activator.CreateInstance(t))
            .OrderBy(c => c.SubCategory).ThenBy(c => c.NickName).ToList();
        // "job NAME Input=value ..." runs a Logic entry behind the gate (Jobs.cs); "job" lists them.
        if (args.Length > 0 && args[0] == "job")
        {
            if (args.Length > 1) return Jobs.Run(args[1], new Args(args.Skip(2)));
            foreach (var j in Jobs.All()) Console.WriteLine("  " + j.Name);
            return 0;
        }
        if (args.Length == 0)
        {
            Console.WriteLine($"{info.Name} {info.Version}: {components.Count} components");
            foreach (var c in components)
                Console.WriteLine($"  {c.NickName,-24} {c.Category}/{c.SubCategory,-14} {c.GetType().Name}");
            return 0;
        }
        var comp = components.FirstOrDefault(c => Same(c.NickName, args[0]) || Same(c.Name, args[0]) || Same(c.GetType().Name, args[0]));
        if (comp == null) { Console.Error.WriteLine("No component named " + args[0]); return 2; }

        var doc = new GH_Document();
        doc.AddObject(comp, false);
        foreach (var group in args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).GroupBy(kv => kv[0]))
        {
            var param = comp.Params.Input.FirstOrDefault(p => Same(p.Name, group.Key) || Same(p.NickName, group.Key));
            if (param == null) { Console.Error.WriteLine("No input named " + group.Key); return 2; }
            var values = group.Select(kv => Parse(param, kv.Length > 1 ? kv[1] : "")).ToArray();
            param.GetType().GetMethod("SetPersistentData").Invoke(param, new object[] { values });
        }
        doc.NewSolution(false);

        Console.WriteLine(comp.NickName + (string.IsNullOrEmpty(comp.Message) ? "" : " (" + comp.Message + ")"));
        foreach (var p in comp.Params.Output)
            Console.WriteLine($"  {p.Name}: " + string.Join(" | ", p.VolatileData.AllData(true).Select(g => g?.ToString())));
        foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
            foreach (var m in comp.RuntimeMessages(level))
                Console.WriteLine($"  [{level}] {m}");
        return comp.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0 ? 1 : 0;
    }

    // Names match without case and without the hair spaces that order the ribbon.
    private static bool Same(string a, string b) =>
        string.Equals(a?.Replace("\u200A", "").Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static double[] Numbers(string s) =>
        s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();

    private static Point3d Point(string s) { var v = Numbers(s); return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0); }

    // Text becomes the value the input's type takes: numbers, integers, booleans, points x,y,z,
    // polylines x,y,z;x,y,z;..., colours r,g,b or a name, text otherwise.
    private static object Parse(IGH_Param param, string text) => param switch
    {
        Param_Number => double.Parse(text, CultureInfo.InvariantCulture),
        Param_Integer => int.Parse(text, CultureInfo.InvariantCulture),
        Param_Boolean => bool.Parse(text),
        Param_Point => Point(text),
        Param_Curve => new PolylineCurve(text.Split(';').Select(Point)),
        Param_Colour => text.Contains(",") ? Color.FromArgb((int)Numbers(text)[0], (int)Numbers(text)[1], (int)Numbers(text)[2]) : Color.FromName(text),
        _ => text,
    };
}
