/*
 * Deletes a project and its shares in one transaction, then sends a delete message to the owner
 * and the users the project was shared with, before committing. When any step throws, the
 * transaction is rolled back, the error is logged and a failure message goes to the owner instead.
 * The public fields and the parameterless constructor let the object be created empty and filled
 * in afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Project.RunReturnObject;

namespace PELDEBEX.ServerCluster.Project
{
    [Serializable]
    public class DeleteProject : IRun
    {
        public Guid ProjectId;
        public Guid UserId;

        public DeleteProject()
        {
        }

        public DeleteProject(Guid projectId, Guid userId)
        {
            ProjectId = projectId;
            UserId = userId;
        }

        /// <summary>
        /// Returns a RunReturnObj that is true only after the commit; on the failure path its
        /// Message is empty.
        /// </summary>
        public object run()
        {
            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                Entity.Project project = null;
                try
                {
                    ctx.BeginTransaction();
                    // Participants, the project and its business relations are read before the
                    // delete, so the message can carry the project as it stood.
                    var projectParticipants = ProjectParticipantOps.ReadProjectParticipants(ctx, ProjectId);
                    project = EntityDao<Entity.Project>.Read(ctx, ProjectId);
                    var businessEntities = Client.ProjectOps.ReadBusinessRelations(ctx, ProjectId).ToList<EntityBase>();

                    var sharedToUsers = ProjectSharingOps.GetProjectSharedToUsers(ctx, ProjectId);
                    var users = new List<Guid>();
                    users.AddRange(sharedToUsers);
                    // The owner is appended after the share targets; if the owner is also a share
                    // target, the id appears twice in the list.
                    users.Add(project.OwnerId);

                    Client.ProjectOps.Delete(ctx, ProjectId, UserId);

                    var projectClientRecord = new ProjectClientRecord(project, ProjectMessageType.DeleteProject, projectParticipants, businessEntities);

                    // Shares are removed after the record is built and inside the same
                    // transaction, so a later failure restores them too.
                    ProjectSharingOps.RemoveAllShare(ctx, project.Id);
                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());
                    ctx.CommitTransaction();

                    return new RunReturnObj(true, "Project was deleted successfully.");
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();
                    m_logger.Error("Failed to delete Project!", e);

                    // Where the project was not read only the id is known, and the failure message
                    // has no owner to reach.
                    project ??= new Entity.Project
                    {
                        Id = ProjectId
                    };
                    var projectClientRecord = new ProjectClientRecord(project, ProjectMessageType.DeleteProject, null);
                    ProjectCommon.SendProjectMessage(projectClientRecord, project.OwnerId, "Failed to delete project!");
                    
                    return new RunReturnObj(false, "");
                }
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(DeleteProject));
    }
}
