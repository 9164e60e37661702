/*
 * Runs a component the way the host does: Solve adds it to a fresh GH_Document, sets each named
 * input's persistent data, then solves once; Out flattens a named output's data into plain values.
 */
using Grasshopper.Kernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Antlion.Tests
{
    // Places a component on a document the way the host does, sets inputs by name, solves.
    internal static class Host
    {
        public static T Solve<T>(T comp, params (string name, object value)[] inputs) where T : GH_Component
        {
            var doc = new GH_Document();
            doc.AddObject(comp, false);
            foreach (var (name, value) in inputs)
            {
                var param = comp.Params.Input.First(p => p.Name == name);
                // An object[] value is set as several items and any other value as a single item.
                param.GetType().GetMethod("SetPersistentData").Invoke(param, new object[] { value as object[] ?? new[] { value } });
            }
            doc.NewSolution(false);
            return comp;
        }

        public static List<object> Out(GH_Component comp, string name) =>
            comp.Params.Output.First(p => p.Name == name).VolatileData.AllData(true).Select(g => g.ScriptVariable()).ToList();
    }
}
