/*
 * Declares the abstract contract for a delegation store as a ProviderBase. It works with groups,
 * identified by name, that hold lists of application names and member names. It has no logic
 * beyond the ConnectionString property, and DelegationManagementProviderCollection accepts only
 * this type.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents a delegation management provider base.
    /// </summary>
    public abstract class DelegationManagementProvider : ProviderBase
    {
        public abstract bool DelegationGroupExists(string delegationGroupName);
        public abstract bool CreateDelegationGroup(string delegationGroupName, string delegationGroupDescription, List<string> applicationNames, List<string> memberNames);
        public abstract bool UpdateDelegationGroup(string delegationGroupName, string delegationGroupDescription, List<string> applicationNames, List<string> memberNames);
        public abstract bool DeleteDelegationGroup(string delegationGroupName);
        /// <summary>
        /// Add and remove change one member at a time, while create and update take the whole
        /// member and application lists.
        /// </summary>
        public abstract bool AddDelegationGroupMember(string delegationGroupName, string memberName);
        public abstract bool RemoveDelegationGroupMember(string delegationGroupName, string memberName);
        /// <summary>
        /// Returns only group names for a member, whereas FindDelegationGroups and
        /// GetDelegationGroup return full DelegationGroup objects.
        /// </summary>
        public abstract List<string> GetMemberDelegationGroups(string memberName);
        public abstract List<DelegationGroup> FindDelegationGroups(string nameSearchPattern);
        public abstract DelegationGroup GetDelegationGroup(string delegationGroupName);
        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The <see cref="System.String"/>.
        /// </value>
        public string ConnectionString
        {
            get;
            set;
        }
    }
}
