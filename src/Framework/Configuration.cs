/*
 * These are plain data holders for the updater's rules: a provider with one mutable list per kind
 * of rewrite, plus spec types that name types and members by namespace and name rather than by
 * compiled symbols. Each spec is set in its constructor and is read-only after that.
 * MemberReferenceSpec.Matches is the only logic here; the rewrite steps use it to compare a
 * configured member with the member a piece of source binds to.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The rules the updater applies; each list starts empty for the caller to fill.
    /// </summary>
    public class ConfigurationProvider
    {
        /// <summary>
        /// Each entry's Target is the new namespace for the type named by its Source.
        /// </summary>
        public IList<MoveToNamespaceConfig> MoveToNamespace { get; } = new List<MoveToNamespaceConfig>();

        public IList<ReplacementConfig<MemberReferenceSpec, MemberReferenceSpec>> MethodRetargets { get; } = new List<ReplacementConfig<MemberReferenceSpec, MemberReferenceSpec>>();

        public IList<ReplacementConfig<MemberReferenceSpec, string>> MemberReferencesToReplace { get; } = new List<ReplacementConfig<MemberReferenceSpec, string>>();

        public IList<ReplacementConfig<TypeReferenceSpec, TypeReferenceSpec>> TypesToReplace { get; } = new List<ReplacementConfig<TypeReferenceSpec, TypeReferenceSpec>>();

        public IList<PropertyReplacementConfig> PropertiesToReplace { get; } = new List<PropertyReplacementConfig>();

        /// <summary>
        /// These are methods whose single string-literal argument names a type; a call to one is
        /// rewritten as a generic call.
        /// </summary>
        public IList<MemberReferenceSpec> StringBasedMethodsToReplace { get; } = new List<MemberReferenceSpec>();

        /// <summary>
        /// Whole statements that call one of these members, or assign to it, are deleted.
        /// </summary>
        public IList<MemberReferenceSpec> MemberReferencesToRemove { get; } = new List<MemberReferenceSpec>();

        public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();
    }

    /// <summary>
    /// A type by namespace and name; a blank namespace is the global one.
    /// </summary>
    public class TypeReferenceSpec
    {
        public TypeReferenceSpec(string @namespace, string name)
        {
            // A null namespace is stored as empty, so FullName never sees null; for example,
            // (null, "Timer") gives the FullName "Timer".
            Namespace = @namespace ?? "";
            Name = name;
        }

        public string Namespace { get; private set; }

        public string Name { get; private set; }

        public string FullName
        {
            // Example: ("Game.Old", "Timer") gives "Game.Old.Timer".
            get { return Namespace == "" ? Name : Namespace + "." + Name; }
        }
    }

    public class MemberReferenceSpec
    {
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string name, TypeReferenceSpec memberType = null)
        {
            DeclaringType = declaringType;
            Name = name;
            // A null MemberType means that Matches accepts a member of any type.
            MemberType = memberType;
        }

        public TypeReferenceSpec DeclaringType { get; private set; }

        public string Name { get; private set; }

        public TypeReferenceSpec MemberType { get; private set; }

        /// <summary>
        /// Same declaring type and name; member types are compared only where both are given.
        /// </summary>
        public bool Matches(MemberReferenceSpec other)
        {
            // Both declaring types must be non-null. Example: a rule for Game.Screen.lockCursor
            // with no member type matches any reference to Game.Screen.lockCursor, whatever its
            // type.
            return DeclaringType.FullName == other.DeclaringType.FullName && Name == other.Name
                && (MemberType == null || other.MemberType == null || MemberType.FullName == other.MemberType.FullName);
        }
    }

    public class ReplacementConfig<TSource, TTarget>
    {
        public ReplacementConfig(TSource source, TTarget target)
        {
            Source = source;
            Target = target;
        }

        public TSource Source { get; private set; }

        public TTarget Target { get; private set; }
    }

    public class MoveToNamespaceConfig : ReplacementConfig<TypeReferenceSpec, string>
    {
        public MoveToNamespaceConfig(TypeReferenceSpec source, string target, bool forceUpdateRound = false) : base(source, target)
        {
            ForceUpdateRound = forceUpdateRound;
        }

        /// <summary>
        /// The tests expect a rewrite by a rule with this flag set to leave RequiresMorePasses
        /// true, even when later rules lack the flag.
        /// </summary>
        public bool ForceUpdateRound { get; private set; }
    }

    public class PropertyReplacementConfig
    {
        public PropertyReplacementConfig(MemberReferenceSpec source, string propertyType)
        {
            Source = source;
            PropertyType = propertyType;
        }

        public MemberReferenceSpec Source { get; private set; }

        /// <summary>
        /// This is a bare type name. The tests show it written as Game.Engine.Light in a file that
        /// does not import Game.Engine.
        /// </summary>
        public string PropertyType { get; private set; }
    }

    /// <summary>
    /// ArgumentOrder lists, in their new order, the indexes of the old arguments that a call keeps.
    /// </summary>
    public class MethodSignatureChangeConfig
    {
        public MethodSignatureChangeConfig(MemberReferenceSpec source, params int[] argumentOrder)
        {
            Source = source;
            // Example: the order 1, 0 turns Move(1, "a") into Move("a", 1). The order 0, 2 on a
            // two-argument call keeps only the first argument, because index 2 does not exist.
            ArgumentOrder = argumentOrder;
        }

        public MemberReferenceSpec Source { get; private set; }

        public int[] ArgumentOrder { get; private set; }
    }
}
