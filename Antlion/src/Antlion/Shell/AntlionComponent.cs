using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using SynoFen.Licensing;
using Rhino.Geometry;

namespace Antlion.Shell;

public abstract class AntlionComponent : GH_Component
{
    // Antlion identity, taken from the assembly so the component and the assembly information
    // cannot drift apart.
    internal static string PluginVersion { get; } = typeof(AntlionComponent).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    internal static string PluginVersionLabel { get; } =
        typeof(AntlionComponent).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? PluginVersion;

    // The version recorded in the document (null = none recorded).
    private const string VersionKey = "AntlionVersion";
    private const string VersionLabelKey = "AntlionVersionLabel";
    private string _savedVersion;
    private string _savedVersionLabel;

    // The port generation saved in the document (0 = no stamp).
    internal const int GenMinCNoDefault = 1;
    private const int GenNow = 1;
    private const string GenKey = "AntlionPortGen";
    private int _portGen = GenNow;

    // Recorded by Read when a document was saved with a different port set than this copy has -
    // ports added (drift > 0), removed (drift < 0), or one changing its type (_typeDrift).
    private int _driftIn;
    private int _driftOut;
    private string _typeDrift;
    // How the document's ports were reconciled with this copy when it was re-opened - set in Read,
    // surfaced as a runtime message.
    private string _realignNote;

    protected AntlionComponent(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
    }

    protected override void BeforeSolveInstance()
    {
        // Refresh the unit settings so a change of model units reaches the components.
        Units.Refresh();
        base.BeforeSolveInstance();
    }

    // True when the document was saved at an earlier port generation than gen.
    internal bool BornBefore(int gen) => _portGen < gen;

    // Every component carries the version it was last saved with.
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (!base.Write(writer))
            return false;
        writer.SetString(VersionKey, PluginVersion);
        writer.SetString(VersionLabelKey, PluginVersionLabel);
        writer.SetInt32(GenKey, _portGen);
        // Once saved, the document matches this copy, so the older-version remark stops appearing.
        _savedVersion = PluginVersion;
        _savedVersionLabel = PluginVersionLabel;
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // What this copy builds from code - taken BEFORE base.Read() because it is the read that
        // attaches the document's port chunks to our params.
        var registeredIn = Names(Params.Input);
        var registeredInNick = Nicks(Params.Input);
        var registeredOut = Names(Params.Output);
        var registeredOutNick = Nicks(Params.Output);
        var registeredTypes = new Dictionary<string, string>(StringComparer.Ordinal);
        Collect(registeredTypes, Params.Input, registeredIn);
        Collect(registeredTypes, Params.Output, registeredOut);
        // Snapshot each port's state BEFORE the document's state is applied, so a port can be
        // brought back to this copy by being re-read from it.
        var inSnap = Snapshot(Params.Input);
        var outSnap = Snapshot(Params.Output);
        // base.Read restores the document's ports in chunk order, so after it a port may hold the
        // state of whatever port once sat at its position; the snapshots taken above are the only
        // record of what this copy registered.
        var ok = base.Read(reader);
        // ...then every saved port is found by name, not by chunk position.
        RealignByName(this, reader, "param_input", Params.Input, registeredIn, inSnap);
        RealignByName(this, reader, "param_output", Params.Output, registeredOut, outSnap);
        // A different port count means the document was saved with a different port set.
        var realigned = registeredIn.Length != Params.Input.Count || registeredOut.Length != Params.Output.Count;
        // When the port set changed, the type drift is taken before the names are re-stamped.
        var typeDrift = realigned ? (TypeDrift(registeredTypes, Params.Input) ?? TypeDrift(registeredTypes, Params.Output)) : null;
        // Then re-stamp the names onto the ports by position.
        Restamp(Params.Input, registeredIn, registeredInNick, registeredIn.Length != Params.Input.Count);
        Restamp(Params.Output, registeredOut, registeredOutNick, registeredOut.Length != Params.Output.Count);
        _driftIn = registeredIn.Length - Params.Input.Count;
        _driftOut = registeredOut.Length - Params.Output.Count;
        _typeDrift = realigned ? typeDrift : (TypeDrift(registeredTypes, Params.Input) ?? TypeDrift(registeredTypes, Params.Output));
        string saved = "";
        // An empty string counts as no recorded version, the same as a missing key.
        _savedVersion = reader.TryGetString(VersionKey, ref saved) && saved.Length > 0 ? saved : null;
        string savedLabel = "";
        _savedVersionLabel = reader.TryGetString(VersionLabelKey, ref savedLabel) && savedLabel.Length > 0 ? savedLabel : null;
        int gen = 0;
        // A document with no generation stamp reads as 0, so BornBefore(GenMinCNoDefault) is true
        // for it.
        _portGen = reader.TryGetInt32(GenKey, ref gen) ? gen : 0;
        return ok;
    }

    /// <summary>
    /// Unparsable versions on either side give false, so no remark is shown rather than a wrong
    /// one.
    /// </summary>
    private bool SavedIsOlder =>
        _savedVersion != null
        && Version.TryParse(_savedVersion, out var savedV)
        && Version.TryParse(PluginVersion, out var thisV)
        && savedV < thisV;

    // Name -> the port's TYPE, for every named port.
    private static void Collect(Dictionary<string, string> map, List<IGH_Param> prms, string[] names)
    {
        // Bounded by both lengths because the name array was taken from the same list, so they
        // match here; a null or empty name is skipped and a later duplicate name overwrites the
        // earlier type.
        for (var i = 0; i < prms.Count && i < names.Length; i++)
            if (!string.IsNullOrEmpty(names[i]))
                map[names[i]] = prms[i].GetType().FullName ?? "";
    }

    // The name of the first port whose current type differs from the recorded one, else null.
    private static string TypeDrift(Dictionary<string, string> reg, List<IGH_Param> prms)
    {
        foreach (var p in prms)
        {
            var nm = p.Name ?? "";
            // Ports with no name, or whose name this copy never registered, are not compared, so a
            // renamed port never counts as type drift.
            if (nm.Length != 0 && reg.TryGetValue(nm, out var saved)
                && !string.Equals(saved, p.GetType().FullName, StringComparison.Ordinal))
                return nm;
        }
        return null;
    }

    // The document's ports are out of date - an input or output drifted. Components with
    // variable parameters manage their own ports and are never reported.
    public bool PortsOutdated => this is not IGH_VariableParameterComponent && (_driftIn != 0 || _driftOut != 0 || _typeDrift != null);

    // Put the names and nicknames back on the ports by position. When the port count changed,
    // a port whose current name appears among the names at another position keeps its own name.
    private static void Restamp(List<IGH_Param> prms, string[] names, string[] nicks, bool countDrift = false)
    {
        try
        {
            for (var i = 0; i < prms.Count && i < names.Length; i++)
            {
                // With a changed port count, position no longer pairs names reliably: a port
                // already carrying a name registered elsewhere keeps it rather than being given a
                // name that would duplicate another port's.
                if (countDrift
                    && !string.IsNullOrEmpty(prms[i].Name)
                    && Array.IndexOf(names, prms[i].Name) >= 0
                    && prms[i].Name != names[i])
                    continue;
                if (!string.IsNullOrEmpty(names[i]))
                    prms[i].Name = names[i];
                if (i < nicks.Length && !string.IsNullOrEmpty(nicks[i]))
                    prms[i].NickName = nicks[i];
            }
        }
        catch { }
    }

    private static string[] Names(List<IGH_Param> p)
    {
        var a = new string[p.Count];
        for (var i = 0; i < p.Count; i++) a[i] = p[i].Name;
        return a;
    }

    private static string[] Nicks(List<IGH_Param> p)
    {
        var a = new string[p.Count];
        for (var i = 0; i < p.Count; i++) a[i] = p[i].NickName;
        return a;
    }

    // Each port's state BEFORE base.Read() applies the document's - see RealignByName.
    private static GH_IO.Serialization.GH_LooseChunk[] Snapshot(List<IGH_Param> prms)
    {
        var a = new GH_IO.Serialization.GH_LooseChunk[prms.Count];
        for (var i = 0; i < prms.Count; i++)
        {
            try
            {
                var c = new GH_IO.Serialization.GH_LooseChunk("snap");
                // A port whose Write fails or throws gets a null entry, and RealignByName later
                // reports it as having no fresh state to reset to.
                a[i] = prms[i].Write(c) ? c : null;
            }
            catch { a[i] = null; }
        }
        return a;
    }

    // Match the document's saved ports to this copy's BY NAME. base.Read() matches purely by
    // position.
    private static void RealignByName(GH_Component owner, GH_IO.Serialization.GH_IReader reader,
        string chunkName, List<IGH_Param> prms, string[] regNames,
        GH_IO.Serialization.GH_LooseChunk[] snap = null)
    {
        var side = chunkName == "param_output" ? "outputs" : "inputs";
        try
        {
            // Port chunks normally sit under "Container"; when that chunk is absent the reader
            // itself is searched.
            var parent = reader.FindChunk("Container") ?? reader;
            var saved = new Dictionary<string, (GH_IO.Serialization.GH_IReader r, int index)>();
            for (var i = 0; ; i++)
            {
                var c = parent.FindChunk(chunkName, i);
                if (c == null)
                    break;
                var nm = c.ItemExists("Name") ? c.GetString("Name") : null;
                // Only the first saved chunk with a given name is kept, so a duplicated saved name
                // maps to its lowest position.
                if (!string.IsNullOrEmpty(nm) && !saved.ContainsKey(nm))
                    saved[nm] = (c, i);
            }
            var moved = 0;
            var fixedUp = 0;
            var unmatched = new List<string>();
            var placed = new HashSet<int>();
            for (var tgt = 0; tgt < prms.Count && tgt < regNames.Length; tgt++)
            {
                // A saved port already at its registered position was put in place by base.Read
                // and needs no re-read.
                if (!saved.TryGetValue(regNames[tgt], out var s) || s.index == tgt)
                    continue;
                try { prms[tgt].Read(s.r); moved++; placed.Add(s.index); }
                catch (Exception ex) { unmatched.Add($"'{regNames[tgt]}' ({ex.Message})"); }
            }
            // Second pass: a port whose saved chunk was moved elsewhere but whose own name has no
            // saved chunk would still hold the moved port's state, so it is reset from its
            // snapshot.
            for (var tgt = 0; tgt < prms.Count && tgt < regNames.Length; tgt++)
            {
                if (saved.ContainsKey(regNames[tgt]) || !placed.Contains(tgt))
                    continue;
                if (snap == null || tgt >= snap.Length || snap[tgt] == null)
                {
                    unmatched.Add($"'{regNames[tgt]}' (no fresh state to reset to)");
                    continue;
                }
                try { prms[tgt].Read(snap[tgt]); fixedUp++; }
                catch (Exception ex) { unmatched.Add($"'{regNames[tgt]}' (reset: {ex.Message})"); }
            }
            // A saved position beyond this copy's registered ports is detached: its sources
            // belonged to a slot that no longer exists.
            foreach (var idx in placed)
            {
                // Only positions past the registered names but still inside the live port list are
                // detached; a new instance guid keeps stale wires from reconnecting to it.
                if (idx < regNames.Length || idx >= prms.Count)
                    continue;
                try { prms[idx].RemoveAllSources(); prms[idx].NewInstanceGuid(); fixedUp++; }
                catch (Exception ex) { unmatched.Add($"port {idx + 1} (detach: {ex.Message})"); }
            }
            if (moved + fixedUp + unmatched.Count > 0)
            {
                var say = new List<string>();
                if (moved > 0) say.Add($"{moved} moved by name");
                if (fixedUp > 0) say.Add($"{fixedUp} reset");
                if (unmatched.Count > 0) say.Add($"{unmatched.Count} could not be re-matched: {string.Join(", ", unmatched)}");
                Log(owner, $"{side}: {string.Join(", ", say)}");
            }
        }
        catch (Exception ex) { Log(owner, $"{side}: could not be read by name ({ex.Message})"); }
    }

    private static void Log(GH_Component owner, string line)
    {
        if (owner is not AntlionComponent a)
            return;
        // Notes from the input and output passes build up into one "; "-joined string, shown once
        // after the next solve.
        a._realignNote = string.IsNullOrEmpty(a._realignNote) ? line : a._realignNote + "; " + line;
    }

    protected override void AfterSolveInstance()
    {
        base.AfterSolveInstance();
        var errors = RuntimeMessages(GH_RuntimeMessageLevel.Error);
        if (errors.Count > 0)
            SupportInfo.NoteError(Name, errors[errors.Count - 1]);
        if (PortsOutdated)
        {
            string why = _typeDrift != null
                ? $"the port '{_typeDrift}' has a different data type in this version of Antlion"
                : $"the document has {Params.Input.Count} input(s) and {Params.Output.Count} output(s), "
                    + $"but this version of Antlion has {Params.Input.Count + _driftIn} "
                    + $"and {Params.Output.Count + _driftOut}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                "This component is out of date - " + why
                + ". Grasshopper keeps the ports a component was saved with, so the change did not reach this copy. "
                + "Place a fresh one from the ribbon and move the wires across."));
        }
        if (SavedIsOlder)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Diag.Wrap(
                $"This file was saved with Antlion {_savedVersionLabel ?? _savedVersion} and you are running {PluginVersionLabel}."));
        if (!string.IsNullOrEmpty(_realignNote))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Diag.Wrap(
                "Ports were re-matched by name when this file was opened - it was saved with an older port order. "
                + "Save the file to keep the new layout. (" + _realignNote + ")"));
            // Cleared so the realignment remark shows on the first solve after opening only.
            _realignNote = null;
        }
    }
}
