/*
 * Removes a batch of participants from a project in one transaction. It tells the owner and, when
 * the stored project shares or lets others manage participants, also the share targets. The
 * project is found through the first participant's ProjectId; the Project field is used only on
 * the failure path. An empty list throws inside the try and takes that failure path.
 */
using System;
using System.Collections.Generic;
using log4net;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Project.RunReturnObject;

namespace PELDEBEX.ServerCluster.Project
{
    [Serializable]
    public class RemoveParticipant : IRun
    {
        public Entity.Project Project;
        public List<ProjectParticipant> ProjectParticipants;

        public RemoveParticipant(){}

        public RemoveParticipant(Entity.Project project, List<ProjectParticipant> projectParticipants)
        {
            Project = project;
            ProjectParticipants = projectParticipants;
        }

        public object run()
        {
            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                try
                {
                    ctx.BeginTransaction();
                    // Every participant is taken to belong to the first one's project; for
                    // example, with participants of projects P and Q, only P is read and notified,
                    // yet both are passed to the remove.
                    var project = EntityDao<Entity.Project>.Read(ctx, ProjectParticipants[0].ProjectId);
                    // Captured before the remove, so it still includes the participants being
                    // taken out.
                    var oldParticipants = ProjectParticipantOps.ReadProjectParticipants(ctx, project.Id);
                    ProjectParticipantOps.RemoveParticipant(ctx, ProjectParticipants);

                    var projectClientRecord = new ProjectClientRecord(project, ProjectMessageType.RemoveParticipant, oldParticipants, ProjectParticipants);

                    var users = new List<Guid>();
                    users.Add(project.OwnerId);

                    if (project.ShareParticipants || project.AllowManageParticipants)
                    {
                        var sharedToUsers = ProjectSharingOps.GetProjectSharedToUsers(ctx, project.Id);
                        users.AddRange(sharedToUsers);
                    }

                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());
                    ctx.CommitTransaction();

                    return new RunReturnObj(true, "Project participants were removed successfully.");
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();
                    m_logger.Error("Failed to remove Project participants!", e);

                    // Uses the Project field, whose owner may differ from that of the project read
                    // by participant id.
                    var projectClientRecord = new ProjectClientRecord(Project, ProjectMessageType.RemoveParticipant, ProjectParticipants);
                    ProjectCommon.SendProjectMessage(projectClientRecord, Project.OwnerId, "Failed to remove Project participants!");

                    return new RunReturnObj(false, "");
                }
            }
        }
        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
