// Runs behind the licence gate: each job calls the Logic entry that a component's SolveInstance
// calls after the gate, with inputs shaped as the component shapes them, and prints what the
// outputs would carry. Jobs are static methods of Jobs marked [Job("name")], one file per area.
using System.Globalization;
using System.Reflection;
using Rhino.Geometry;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class JobAttribute : Attribute
{
    public string Name { get; }
    public JobAttribute(string name) { Name = name; }
}

// Input=value pairs given on the command line, read with the component's defaults.
internal sealed class Args
{
    private readonly ILookup<string, string> _values;
    public Args(IEnumerable<string> pairs) =>
        _values = pairs.Select(a => a.Split(new[] { '=' }, 2)).ToLookup(kv => kv[0].Trim(), kv => kv.Length > 1 ? kv[1] : "", StringComparer.OrdinalIgnoreCase);

    public bool Has(string name) => _values.Contains(name);
    public string Text(string name, string dflt) => Has(name) ? _values[name].Last() : dflt;
    public double Num(string name, double dflt) => Has(name) ? double.Parse(Text(name, ""), CultureInfo.InvariantCulture) : dflt;
    public int Int(string name, int dflt) => Has(name) ? int.Parse(Text(name, ""), CultureInfo.InvariantCulture) : dflt;
    public bool Bool(string name, bool dflt) => Has(name) ? bool.Parse(Text(name, "")) : dflt;
    public List<double> Nums(string name) => _values[name].Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToList();
    public List<string> Texts(string name) => _values[name].ToList();
    public IEnumerable<string> Names => _values.Select(g => g.Key);
    public Point3d? Point(string name) => Has(name) ? ParsePoint(Text(name, "")) : (Point3d?)null;
    public Curve Curve(string name) => Has(name) ? new PolylineCurve(Text(name, "").Split(';').Select(ParsePoint)) : null;
    public List<Curve> Curves(string name) => _values[name].Select(v => (Curve)new PolylineCurve(v.Split(';').Select(ParsePoint))).ToList();

    public static Point3d ParsePoint(string s)
    {
        var v = s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
    }
}

internal static partial class Jobs
{
    public static IEnumerable<(string Name, MethodInfo Method)> All() =>
        typeof(Jobs).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Select(m => (m.GetCustomAttribute<JobAttribute>()?.Name, m)).Where(j => j.Item1 != null)
            .OrderBy(j => j.Item1);

    public static int Run(string name, Args args)
    {
        var job = All().FirstOrDefault(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase));
        if (job.Method == null) { Console.Error.WriteLine("No job named " + name); return 2; }
        return job.Method.Invoke(null, new object[] { args }) is int rc ? rc : 0;
    }

    // One output line: a label and its value(s).
    internal static void Print(string label, object value) =>
        Console.WriteLine($"  {label}: " + (value is System.Collections.IEnumerable e && !(value is string)
            ? string.Join(" | ", e.Cast<object>().Select(Show)) : Show(value)));

    private static string Show(object v) => v switch
    {
        null => "null",
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        Point3d p => $"({p.X.ToString("0.###", CultureInfo.InvariantCulture)},{p.Y.ToString("0.###", CultureInfo.InvariantCulture)},{p.Z.ToString("0.###", CultureInfo.InvariantCulture)})",
        Curve c => $"{c.GetType().Name}(length {c.GetLength().ToString("0.###", CultureInfo.InvariantCulture)}{(c.IsClosed ? ", closed" : "")})",
        _ => v.ToString(),
    };
}
