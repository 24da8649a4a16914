using System;
using System.Reflection;

namespace Sydavan.Client
{
    /// <summary>
    /// Represents a dependent assembly
    /// </summary>
    [Serializable]
    public class Dependency
    {
        /// <summary>
        /// Identifies a dependent assembly by its name together with the module version id.
        /// </summary>
        internal Dependency(AssemblyName assemblyName, Guid moduleVersionId)
        {
            AssemblyName = assemblyName;
            ModuleVersionId = moduleVersionId;
        }

        /// <summary>
        /// Gets the display name of the assembly
        /// </summary>
        /// <example>Company.Project.Logic.dll</example>
        public AssemblyName AssemblyName { get; private set; }

        /// <summary>
        /// Gets the globally unique identifier assigned to the version of the module containing the assembly
        /// </summary>
        public Guid ModuleVersionId { get; private set; }

        #region Object Overrides
        /// <summary>
        /// Evaluates whether this <see cref="Dependency"/> instance equals another specified instance
        /// </summary>
        /// <remarks>
        /// Two instances of <see cref="Dependency"/> are considered equal if the <see cref="AssemblyName"/> of one
        /// <see cref="Dependency"/> equals the <see cref="AssemblyName"/> of the other, and the <see cref="ModuleVersionId"/>
        /// of one <see cref="Dependency"/> instance equals the <see cref="ModuleVersionId"/> of the other instance.
        /// </remarks>
        /// <param name="obj">The other, compatible instance against which to compare this instance</param>
        /// <returns>true if the specified compatible instance equals this instance; otherwise, false</returns>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            Dependency other = obj as Dependency;
            if (other == null) return false;

            return Equals(other);
        }

        /// <summary>
        /// Provides the hash value for this instance
        /// </summary>
        /// <returns>The hash value for this instance</returns>
        public override int GetHashCode()
        {
            // 23 and 17 are prime numbers used in the creation of
            // a hash code per the guidanace in item 8 of Effective Java
            int hash = 17;
            // Hashes the assembly's full name, which matches the name comparison in Equals.
            hash = hash * 23 + StringComparer.OrdinalIgnoreCase.GetHashCode(AssemblyName.FullName);
            hash = hash * 23 + ModuleVersionId.GetHashCode();

            return hash;
        }
        #endregion

        #region Typed Equality
        /// <summary>
        /// Evaluates whether this <see cref="Dependency"/> instance equals another specified instance
        /// </summary>
        /// <remarks>
        /// Two instances of <see cref="Dependency"/> are considered equal if the <see cref="AssemblyName"/> of one
        /// <see cref="Dependency"/> equals the <see cref="AssemblyName"/> of the other, and the <see cref="ModuleVersionId"/>
        /// of one <see cref="Dependency"/> instance equals the <see cref="ModuleVersionId"/> of the other instance.
        /// </remarks>
        /// <param name="other">The other, compatible instance against which to compare this instance</param>
        /// <returns>true if the specified instance equals this instance; otherwise, false</returns>
        public bool Equals(Dependency other)
        {
            if (other == null) return false;

            // AssemblyName is compared by full name, as the invocation grid's assembly directory
            // does, so separately created AssemblyName objects for the same assembly match.
            if (StringComparer.OrdinalIgnoreCase.Equals(other.AssemblyName.FullName, this.AssemblyName.FullName) &&
                other.ModuleVersionId == this.ModuleVersionId)
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
