/*
 * Moves a participant out of a project and into an entity relation; it is the reverse of
 * MoveParticipantFromEntity. Within one transaction the project and its current participants are
 * read, the participant is removed, the new relation is inserted and a removal message is sent,
 * all before the commit. The recipients are the owner, plus the share targets when the project
 * shares or lets others manage participants. A failure at any step rolls back both the removal and
 * the insert, is logged, and sends a removal-failure message to the owner.
 */
using System;
using System.Collections.Generic;
using log4net;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Project
{
    [Serializable]
    public class MoveParticipantFromProject : IRun
    {
        private readonly Guid m_projectId;
        private readonly ProjectParticipant m_projectParticipant;
        private readonly EntityRelation m_newRelation;
        /// <summary>
        /// Null until the read in run succeeds; the catch falls back to a project holding only the
        /// id.
        /// </summary>
        private Entity.Project m_project;

        public MoveParticipantFromProject() { }

        public MoveParticipantFromProject(Guid projectId, ProjectParticipant projectParticipant, EntityRelation newRelation)
        {
            m_projectId = projectId;
            m_projectParticipant = projectParticipant;
            m_newRelation = newRelation;
        }

        /// <summary>
        /// Removes the participant from the project, inserts the new entity relation, then notifies
        /// in the same transaction.
        /// </summary>
        public object run()
        {
            var start = DateTime.UtcNow;
            m_logger.DebugFormat("start MoveParticipantFromProject at {0}", start);

            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                try
                {
                    ctx.BeginTransaction();

                    // If this read fails the catch names the project by its id alone.
                    m_project = EntityDao<Entity.Project>.Read(ctx, m_projectId);
                    // Read before removal so the message holds the list as it was, next to the
                    // removed one.
                    var projectParticipants = ProjectParticipantOps.ReadProjectParticipants(ctx, m_project.Id);
                    // Removes only the single participant given at construction.
                    ProjectParticipantOps.RemoveParticipant(ctx, m_projectParticipant);

                    // For example, with participants A, B and C where B is removed, the record
                    // holds A, B and C as the list and B as the change.
                    var projectClientRecord = new ProjectClientRecord(m_project, ProjectMessageType.RemoveParticipant, projectParticipants, 
                                                                      new List<ProjectParticipant>{m_projectParticipant});

                    var users = new List<Guid>();
                    users.Add(m_project.OwnerId);

                    // The sharing flags come from the project read in this run.
                    if (m_project.ShareParticipants || m_project.AllowManageParticipants)
                    {
                        var sharedToUsers = ProjectSharingOps.GetProjectSharedToUsers(ctx, m_project.Id);
                        users.AddRange(sharedToUsers);
                    }

                    //Insert new
                    EntityDao<EntityRelation>.Insert(ctx, m_newRelation);

                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());

                    ctx.CommitTransaction();

                    var result = new RunReturnObject.RunReturnObj(true, "Project participant was moved successfully.");

                    var end = DateTime.UtcNow;
                    m_logger.DebugFormat("End MoveParticipantFromProject at {0}, use {1} million seconds", end, (end - start).TotalMilliseconds);

                    return result;
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();
                    m_logger.Error("Failed to move project to entity!", e);
                    // A project that was already read keeps its stored owner, so that owner
                    // receives the failure message.
                    m_project ??= new Entity.Project { Id = m_projectId };

                    var projectClientRecord = new ProjectClientRecord(m_project, ProjectMessageType.RemoveParticipant, new List<ProjectParticipant> { m_projectParticipant });
                    ProjectCommon.SendProjectMessage(projectClientRecord, m_project.OwnerId, "Failed to remove Project participants!");

                    return new RunReturnObject.RunReturnObj(false, "");
                }
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
