/*
 * Adds participants to a project in one transaction and notifies users of the change. The given
 * list is inserted and the full participant list is read back. A record carrying both lists goes
 * to the owner and, when the stored project shares or lets others manage participants, also to the
 * users it is shared with. On any exception the transaction is rolled back, the error is logged
 * and a failure message goes to the owner of the given project. Start time, end time and elapsed
 * time are logged at debug level.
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
    public class InsertParticipant : IRun
    {
        public Entity.Project Project;
        public List<ProjectParticipant> ProjectParticipants;

        public InsertParticipant(){}

        public InsertParticipant(Entity.Project project, List<ProjectParticipant> projectParticipants)
        {
            Project = project;
            ProjectParticipants = projectParticipants;
        }

        public object run()
        {
            var start = DateTime.UtcNow;
            m_logger.DebugFormat("start InsertParticipant at {0}", start);

            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                try
                {
                    ctx.BeginTransaction();
                    ProjectParticipantOps.InsertParticipant(ctx, ProjectParticipants);

                    // Read after the insert, so the list includes the newly added participants
                    // alongside the existing ones.
                    var projectParticipants = ProjectParticipantOps.ReadProjectParticipants(ctx, Project.Id);
                    var projectClientRecord = new ProjectClientRecord(Project, ProjectMessageType.InsertParticipant, projectParticipants, ProjectParticipants);

                    var users = new List<Guid>();
                    users.Add(Project.OwnerId);

                    // The sharing flags come from the stored project read here, not from the
                    // Project field passed in; only the owner id is taken from that field.
                    var record = Client.ProjectOps.Read(ctx, Project.Id);
                    if (record.Project.ShareParticipants || record.Project.AllowManageParticipants)
                    {
                        var sharedToUsers = ProjectSharingOps.GetProjectSharedToUsers(ctx, Project.Id);
                        users.AddRange(sharedToUsers);
                    }

                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());

                    ctx.CommitTransaction();
                    
                    var result = new RunReturnObj(true, "Project participants were inserted successfully.");

                    var end = DateTime.UtcNow;
                    // Elapsed time is in milliseconds; for example, a start at 10:00:00.000 and an
                    // end at 10:00:00.250 logs 250.
                    m_logger.DebugFormat("End InsertParticipant at {0}, use {1} million seconds", end, (end - start).TotalMilliseconds);

                    return result;
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();
                    m_logger.Error("Failed to insert Project participants!", e);

                    // The failure record carries only the requested participants, with no list
                    // read back from the database.
                    var projectClientRecord = new ProjectClientRecord(Project, ProjectMessageType.InsertParticipant, ProjectParticipants);
                    ProjectCommon.SendProjectMessage(projectClientRecord, Project.OwnerId, "Failed to insert Project participants!");

                    return new RunReturnObj(false, "");
                }
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
