using System;
using System.Drawing;
using System.Text.Json;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino;
using Rhino.Geometry;

namespace Antlion.Shell
{
    public class ShellInfo : GH_AssemblyInfo
    {
        public override string Name        => "Antlion";
        public override Bitmap Icon        => null;
        public override string Description => "Antlion — stadium bowl design workflow components for Grasshopper";
        public override string Version     => AntlionComponent.PluginVersionLabel;   // the plugin's MAJOR.MINOR.PATCH
        /// <summary>
        /// This must never change. Changing it detaches saved documents and the component group
        /// from this plug-in.
        /// </summary>
        public override Guid   Id          => new Guid("229537fa-28a9-4af3-85c6-b584ac921ea6");   // permanent: watermark id + component-group id
        public override string AuthorName  => "plugin.dev.lab";
        public override string AuthorContact => "https://synofen.github.io/antlion/troubleshooting/#report-a-problem";
    }

    // The index of a solid-fill hatch pattern in the active document.
    internal static class SolidHatch
    {
        // The lowest-indexed live solid-fill pattern; when there is none, the default solid pattern is
        // added. Falls back to index 0 without a document or on failure; 'how' says which path was taken.
        internal static int Resolve(out string how)
        {
            how = "fallback";
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc is null) return 0;
                // Minus one means no solid pattern has been found yet.
                int best = -1;
                foreach (var hp in doc.HatchPatterns)
                {
                    if (hp is null || hp.IsDeleted) continue;
                    if (hp.FillType == Rhino.DocObjects.HatchPatternFillType.Solid)
                    {
                        // Patterns are not read in index order, so the lowest solid index is
                        // tracked explicitly so the choice stays stable.
                        if (best < 0 || hp.Index < best) best = hp.Index;
                    }
                }
                if (best >= 0) { how = "found"; return best; }

                int added = doc.HatchPatterns.Add(Rhino.DocObjects.HatchPattern.Defaults.Solid);
                // A negative result from Add means the pattern was not added, so the code falls
                // back to index 0 and how stays "fallback".
                if (added >= 0) { how = "added"; return added; }
                return 0;
            }
            catch (Exception e) { how = $"fail:{e.GetType().Name}"; return 0; }
        }
    }
}
