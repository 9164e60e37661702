// Stand-in for RhinoCommon (not the real library): a plain in-memory document with its object, view, block and hatch
// pattern tables, object attributes, display types and a 3dm file holder, written from the plug-in's calls.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new ViewTable();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();
        public HatchPatternTable HatchPatterns { get; } = new HatchPatternTable();
        public RhinoDoc() { Objects = new ObjectTable(this); }
        /// <summary>
        /// Attributes come back with layer index 0 and no name in this stub, whereas RhinoCommon
        /// fills them from the document's current defaults, such as the current layer.
        /// </summary>
        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes();
    }
}

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        Dictionary<string, string> user = new Dictionary<string, string>();
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectAttributes Duplicate() { var a = (ObjectAttributes)MemberwiseClone(); a.user = new Dictionary<string, string>(user); return a; }
        /// <summary>
        /// A null value is stored under the key in this stub, whereas RhinoCommon deletes the key
        /// when the value is null.
        /// </summary>
        public bool SetUserString(string key, string value) { user[key] = value; return true; }
        public string GetUserString(string key) => user.TryGetValue(key, out var v) ? v : null;
    }

    public class RhinoObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; } = new ObjectAttributes();
        public bool IsDeleted { get; internal set; }
    }

    public class InstanceObject : RhinoObject
    {
        public InstanceDefinition InstanceDefinition { get; internal set; }
        public Transform InstanceXform { get; internal set; }
    }

    public class InstanceDefinition
    {
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public bool IsDeleted { get; internal set; }
        internal List<GeometryBase> Geometry = new List<GeometryBase>();
    }

    public enum HatchPatternFillType { Solid = 0, Lines = 1, Gradient = 2 }

    public class HatchPattern
    {
        public string Name { get; set; }
        public HatchPatternFillType FillType { get; set; }
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        public static class Defaults
        {
            public static HatchPattern Solid => new HatchPattern { Name = "Solid", FillType = HatchPatternFillType.Solid };
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc; readonly List<RhinoObject> list = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc d) { doc = d; }
        Guid Put(RhinoObject o, GeometryBase g, ObjectAttributes a)
        {
            if (g == null || !g.IsValid) return Guid.Empty;
            o.Geometry = g.Duplicate(); o.Attributes = a?.Duplicate() ?? new ObjectAttributes(); list.Add(o); return o.Id;
        }
        public Guid Add(GeometryBase g, ObjectAttributes a) => Put(new RhinoObject(), g, a);
        public Guid AddInstanceObject(int definitionIndex, Transform xf, ObjectAttributes a)
        {
            var def = doc.InstanceDefinitions.FirstOrDefault(d => d.Index == definitionIndex);
            if (def == null || def.IsDeleted) return Guid.Empty;
            var o = new InstanceObject { InstanceDefinition = def, InstanceXform = xf, Attributes = a?.Duplicate() ?? new ObjectAttributes() };
            list.Add(o); return o.Id;
        }
        public bool Delete(Guid id, bool quiet) => list.RemoveAll(o => o.Id == id) > 0;
        public IEnumerator<RhinoObject> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly List<InstanceDefinition> list = new List<InstanceDefinition>();
        public InstanceDefinition Find(string name) => list.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// The attributes argument is never read in this stub, so the definition keeps geometry
        /// only, whereas RhinoCommon pairs each attribute set with the matching geometry.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null) return -1;
            var g = geometry.Where(x => x != null).Select(x => { var c = x.Duplicate(); c.Translate(Point3d.Origin - basePoint); return c; }).ToList();
            if (g.Count == 0) return -1;
            var d = new InstanceDefinition { Index = list.Count, Name = name, Description = description, Geometry = g };
            list.Add(d); return d.Index;
        }
        public IEnumerator<InstanceDefinition> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class HatchPatternTable : IEnumerable<HatchPattern>
    {
        readonly List<HatchPattern> list = new List<HatchPattern>();
        public int Add(HatchPattern p)
        {
            if (p == null || list.Any(x => x.Name == p.Name)) return -1;
            p.Index = list.Count; list.Add(p); return p.Index;
        }
        public IEnumerator<HatchPattern> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Plain view table: one perspective view, no screen.</summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> list = new List<RhinoView> { new RhinoView("Perspective") };
        public RhinoView ActiveView => list[0];
        public RhinoView Find(string name, bool compareCase) => list.FirstOrDefault(v => string.Equals(v.MainViewport.Name, name, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Redraw does nothing in this stub, whereas RhinoCommon redraws the document's views.
        /// </summary>
        public void Redraw() { }
        public IEnumerator<RhinoView> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(string name) { MainViewport = new RhinoViewport { Name = name }; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport => MainViewport;
        /// <summary>
        /// An empty body in this stub, whereas RhinoCommon redraws this view.
        /// </summary>
        public void Redraw() { }
    }

    /// <summary>Plain viewport: keeps its camera.</summary>
    public class RhinoViewport
    {
        public string Name { get; set; }
        public bool IsPerspectiveProjection { get; private set; } = true;
        public double Camera35mmLensLength { get; set; } = 50;
        public Point3d CameraLocation { get; private set; } = new Point3d(100, -100, 100);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        /// <summary>
        /// symmetricFrustum is ignored in this stub, whereas RhinoCommon uses it to choose the
        /// shape of the perspective frustum.
        /// </summary>
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) { IsPerspectiveProjection = true; Camera35mmLensLength = lensLength; return true; }
        public void SetCameraLocations(Point3d target, Point3d location) { CameraTarget = target; CameraLocation = location; }
    }

    public class DisplayMaterial
    {
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
    }

    /// <summary>Plain display pipeline: draw calls are counted, nothing is rendered.</summary>
    public class DisplayPipeline
    {
        public int DrawCalls { get; private set; }
        public void DrawLines(IEnumerable<Line> lines, Color color) => DrawCalls++;
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => DrawCalls++;
        public void DrawMeshWires(Mesh mesh, Color color) => DrawCalls++;
    }

    public enum GradientType { None = 0, Linear = 1, Radial = 2 }

    public class ColorStop
    {
        public Color Color { get; set; }
        public double Position { get; set; }
        public ColorStop(Color color, double t) { Color = color; Position = t; }
    }

    public class ColorGradient
    {
        ColorStop[] stops = new ColorStop[0];
        public GradientType GradientType { get; set; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public void SetColorStops(IEnumerable<ColorStop> s) => stops = s.ToArray();
        public ColorStop[] GetColorStops() => stops.ToArray();
    }
}

namespace Rhino.FileIO
{
    /// <summary>Plain 3dm file: keeps what is added; Write saves a text listing of layers and objects.</summary>
    public class File3dm
    {
        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
        public File3dmLayerTable AllLayers { get; } = new File3dmLayerTable();
        public bool Write(string path, int version)
        {
            var lines = AllLayers.Names.Select((l, i) => $"layer {i} {l}")
                .Concat(Objects.Items.Select(o => $"{o.geometry.GetType().Name} layer={o.attributes?.LayerIndex ?? 0} name={o.attributes?.Name} box={o.geometry.GetBoundingBox(true)}"));
            File.WriteAllLines(path, lines); return true;
        }
    }

    public class File3dmLayerTable
    {
        internal readonly List<string> Names = new List<string>();
        public int Count => Names.Count;
        /// <summary>
        /// The color argument is dropped in this stub and only the name is kept, whereas
        /// RhinoCommon stores the color on the new layer.
        /// </summary>
        public int AddLayer(string name, Color color) { Names.Add(name); return Names.Count - 1; }
    }

    public class File3dmObjectTable
    {
        internal readonly List<(GeometryBase geometry, ObjectAttributes attributes)> Items = new List<(GeometryBase, ObjectAttributes)>();
        public int Count => Items.Count;
        /// <summary>
        /// The returned Guid is made fresh and is not kept with the stored item, whereas
        /// RhinoCommon returns the id of the added object. Geometry is also stored here without a
        /// validity check.
        /// </summary>
        public Guid Add(GeometryBase g, ObjectAttributes a) { if (g == null) return Guid.Empty; Items.Add((g.Duplicate(), a)); return Guid.NewGuid(); }
        public Guid AddBrep(Brep b) => Add(b, null);
        public Guid AddBrep(Brep b, ObjectAttributes a) => Add(b, a);
        public Guid AddPolyline(IEnumerable<Point3d> pts) => Add(new PolylineCurve(pts), null);
    }
}

namespace Rhino.Input
{
    public enum GetResult { Nothing = 0, Cancel = 1, Point = 3, Option = 5 }
}

namespace Rhino.Input.Custom
{
    /// <summary>Plain point getter: no user to ask, so Get answers Cancel.</summary>
    public class GetPoint
    {
        public GetResult Get() => GetResult.Cancel;
    }
}

namespace Rhino.Collections
{
    /// <summary>Present because the plug-in's files import the namespace.</summary>
    public class Point3dList : List<Point3d> { }
}

namespace Rhino.UI
{
    /// <summary>Present because the plug-in's files import the namespace; no dialogs are shown.</summary>
    public static class Dialogs { }
}
