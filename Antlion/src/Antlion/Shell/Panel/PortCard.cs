/*
 * Immutable descriptors for a component and its input ports. CompDesc holds a component's
 * identifiers, its sort order and its ordered PortDesc array. Each PortDesc carries one input's
 * names, widget, slot, flags, enum option lists and a back reference to its card.
 */
using System;
using System.Windows.Forms;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Antlion.Shell.Panel;

/// <summary>Description of one component input port.</summary>
internal sealed class PortDesc
{
    public readonly int Index;             // 0-based input index
    public readonly string Name, Nick;
    /// <summary>
    /// Desc and Default are delegates, so the description text and the default value are produced
    /// on each call rather than fixed at construction.
    /// </summary>
    public readonly Func<string> Desc;
    public readonly PortWidget Widget;
    public readonly int Slot;
    public readonly bool Optional;
    public readonly bool IsList;
    public readonly PortCard Card;
    public readonly bool HasUnit;
    public readonly Func<object> Default;
    public readonly string[] Options;      // EnumText options (user-facing)
    public readonly string[] Values;       // EnumText values
    public readonly string[] CanonValues;  // EnumText only: canonical value behind each Values slot
    public PortDesc(int i, string n, string k, Func<string> d, PortWidget w, int s,
        bool opt, bool lst, PortCard card, bool unit, Func<object> def,
        string[] opts, string[] vals, string[] cvals)
    { Index = i; Name = n; Nick = k; Desc = d; Widget = w; Slot = s; Optional = opt; IsList = lst;
      Card = card; HasUnit = unit; Default = def; Options = opts; Values = vals; CanonValues = cvals; }
}

internal sealed class CompDesc
{
    public readonly string Guid, Display, Sub;
    public readonly PortDesc[] Inputs;
    /// <summary>
    /// Order is kept separately from the display name, so components can be ranked independently of
    /// their text.
    /// </summary>
    public readonly int Order;

    public CompDesc(string g, string d, string s, int order, PortDesc[] i) { Guid = g; Display = d; Sub = s; Order = order; Inputs = i; }
}
