using System.Collections.Generic;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents delegation group.
    /// </summary>
    public class DelegationGroup
    {
        /// <summary>
        /// Gets or sets the name of the group.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the description of the group.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the names of the applications delegated to the group.
        /// </summary>
        public List<string> ApplicationNameList { get; set; }
        /// <summary>
        /// Gets or sets the names of the group members.
        /// </summary>
        public List<string> MemberNameList { get; set; }
    }
}
