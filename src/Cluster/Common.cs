using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>A project with the business entities it belongs to.</summary>
    [Serializable]
    public class ProjectLong
    {
        public Entity.Project Project;
        public List<EntityBase> BusinessEntities;
    }
}
