/*
 * Reads an entity's default e-mail address, the one row flagged IsDefault = 1.
 */
using System;
using System.Linq;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Property
{
    [Serializable]
    public class EmailAddress
    {
        public string Address;
    }

    public class EmailAddressOps
    {
        /// <summary>The entity's default e-mail address, or null.</summary>
        public static EmailAddress ReadDefault(Access access, Guid entityId)
        {
            // If several rows are flagged as default, only the first one returned is used.
            return access.Query<EmailAddress>("SELECT Address FROM EmailAddress WHERE EntityId = @p0 AND IsDefault = 1", entityId).FirstOrDefault();
        }
    }
}
