/*
 * Inserts a project unless a project with the same ticket id already exists, then tells the owner
 * and the users the project is shared with. The duplicate check, the insert and the commit come
 * first. The notification follows in its own try, so a send failure after the commit is only
 * logged and the call still reports success. A duplicate gets its own error message to the owner
 * and a false result. Any other exception before the notification rolls back, is logged and sends
 * a failure message to the owner.
 */
using System;
using System.Linq;
using log4net;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Project.RunReturnObject;

namespace PELDEBEX.ServerCluster.Project
{
    [Serializable]
    public class InsertProject : IRun
    {
        public ProjectLong Project;

        public InsertProject()
        {
        }

        public InsertProject(ProjectLong project)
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

                    //Legacy project id is not suppose to duplicate
                    var existProject = Entity.ProjectOps.ProjectFromTicketId(ctx, Project.Project.TicketId);
                    if (existProject != null)
                    {
                        //Duplicated Id, send error message
                        var errorProjectClientRecord = new ProjectClientRecord(Project.Project, ProjectMessageType.InsertProject, null, Project.BusinessEntities.ToList<EntityBase>());
                        ProjectCommon.SendProjectMessage(errorProjectClientRecord, Project.Project.OwnerId, "Duplicated Project Ticket Id!");

                        // Unlike the general failure path, this result carries the reason in its
                        // Message.
                        return new RunReturnObj(false, "Duplicated Project Ticket Id!");
                    }

                    var projectId = Client.ProjectOps.Insert(ctx, Project);
                    // The new id is written back into the caller's object, which
                    // ProjectRequest.InsertProject then hands back to its own caller.
                    Project.Project.Id = projectId;
                    // Committed before notifying, so the inserted project remains even if the
                    // notification below fails.
                    ctx.CommitTransaction();

                    //send to client
                    try
                    {
                        var participants = ProjectParticipantOps.ReadProjectParticipants(ctx, Project.Project.Id);
                        var projectClientRecord = new ProjectClientRecord(Project.Project, ProjectMessageType.InsertProject, participants, Project.BusinessEntities.ToList<EntityBase>());

                        var co_owners = ProjectSharingOps.GetProjectSharedToUsers(ctx, Project.Project.Id);
                        var users = new System.Collections.Generic.List<Guid>();
                        users.AddRange(co_owners);
                        // Share targets come first and the owner is appended last; the list is not
                        // deduplicated.
                        users.Add(Project.Project.OwnerId);

                        ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());
                    }
                    catch (Exception e)
                    {
                        // The exception is swallowed because the project is already committed, so
                        // the method goes on to report success.
                        m_logger.Error("Failed to send event for insert Project!", e);
                    }

                    return new RunReturnObj(true, "Project was inserted successfully.");
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();

                    m_logger.Error("Failed to insert Project!", e);
                    var projectClientRecord = new ProjectClientRecord(Project.Project, ProjectMessageType.InsertProject, null, Project.BusinessEntities.ToList<EntityBase>());
                    ProjectCommon.SendProjectMessage(projectClientRecord, Project.Project.OwnerId, "Failed to insert Project!");

                    return new RunReturnObj(false, "");
                }
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
