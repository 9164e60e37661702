using System;

namespace SynoFen.Licensing
{
    /// <summary>
    /// [LicenseGated(...)] — marks a component class as gated on the named entitlements.
    /// REQUIRES at least one entitlement name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class LicenseGatedAttribute : Attribute
    {
        /// <summary>
        /// A single named entitlement is enough; all listed ones are required together.
        /// </summary>
        public string[] Requires { get; }
        public LicenseGatedAttribute(params string[] requires)
        {
            // Rejects an empty list; Check also rejects blank names, so a badly marked component
            // stays unblocked only through the gate's catch.
            if (requires == null || requires.Length == 0) throw new ArgumentException("requires is mandatory", nameof(requires));
            Requires = requires;
        }
    }

    /// <summary>Reads the gate mark off a component type.</summary>
    internal static class LicenseGate
    {
        /// <summary>Null when the type is not gated; otherwise the entitlement check for its requirements.</summary>
        public static CheckResult Evaluate(Type componentType)
        {
            // Inherited = false: subclasses of a gated component are not gated unless marked
            // themselves.
            var attr = (LicenseGatedAttribute)Attribute.GetCustomAttribute(componentType, typeof(LicenseGatedAttribute));
            return attr != null ? LicenseCore.Check(attr.Requires) : null;
        }
    }
}
