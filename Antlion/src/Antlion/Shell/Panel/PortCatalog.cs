/*
 * Declares two plain enums, PortWidget and PortCard, with no logic of their own.
 */
using Antlion.Contract;
using Grasshopper.Kernel;

namespace Antlion.Shell.Panel
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so reordering them changes
    /// their numbers.
    /// </summary>
    internal enum PortWidget { Wire, Dropdown, Integer, Number, Toggle, Text }
    internal enum PortCard { Tier, Gap, Free }
}
