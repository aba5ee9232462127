/*
 * Updates a project found by ticket id and tells the owner and the share targets. In the same
 * transaction it writes one share event-log row for each share target. When no project has the
 * ticket id, run returns null without updating or notifying anyone. The owner's first and last
 * name, read from the user record, go into every event-log row. Any exception rolls back, is
 * logged and sends a failure message to the owner.
 */
using System;
using System.Collections.Generic;
using log4net;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Project.RunReturnObject;
using PELDEBEX.ServerCluster.Event.EventLog;

namespace PELDEBEX.ServerCluster.Project
{
    public class UpdateProject : IRun
    {
        public ProjectLong Project;

        public UpdateProject()
        {
        }

        public UpdateProject(ProjectLong project)
        {
            Project = project;
        }

        public object run()
        {
            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                try
                {
                    ctx.BeginTransaction();

                    // The project found here is used only as an existence test; later reads go by
                    // Project.Project.Id.
                    var existProject = Entity.ProjectOps.ProjectFromTicketId(ctx, Project.Project.TicketId);
                    // Returns null rather than a RunReturnObj, so callers expecting a result get
                    // nothing to read.
                    if (existProject == null)
                        return null;

                    Client.ProjectOps.Update(ctx, Project);

                    var participants = ProjectParticipantOps.ReadProjectParticipants(ctx, Project.Project.Id);
                    var projectClientRecord = new ProjectClientRecord(Project.Project, ProjectMessageType.UpdateProject, participants);

                    var co_owners = ProjectSharingOps.GetProjectSharedToUsers(ctx, Project.Project.Id);
                    var users = new List<Guid>();
                    users.AddRange(co_owners);
                    users.Add(Project.Project.OwnerId);

                    var user = UserOps.UserFromUserId(ctx, Project.Project.OwnerId, false);
                    // For example, FirstName X and LastName Y give "X Y"; a null part is treated
                    // as empty, leaving the space and the other name.
                    string ownerName = user.FirstName + " " + user.LastName;

                    //Log event
                    foreach (Guid sharedUserId in co_owners)
                    {
                        var eventLog = new EventLog(EventLogType.Project, "Share", sharedUserId,
                            ownerName, "Action.Shared", "Entity." + EntityType.Project, Project.Project.Name);
                        StandardOps<EventLog>.Insert(ctx, eventLog);
                    }

                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());
                    // Committed last, so a later failure rolls back the update with its event-log
                    // rows.
                    ctx.CommitTransaction();
                    return new RunReturnObj(true, "Project was updated successfully.");
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();

                    m_logger.Error("Failed to update Project!", e);
                    // The failure record carries no participant list.
                    var projectClientRecord = new ProjectClientRecord(Project.Project, ProjectMessageType.UpdateProject, null);
                    ProjectCommon.SendProjectMessage(projectClientRecord, Project.Project.OwnerId, "Failed to update Project!");

                    return new RunReturnObj(false, "");
                }
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
