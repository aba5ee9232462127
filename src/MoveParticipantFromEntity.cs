/*
 * Moves a participant from an entity relation into a project. The project is read, the participant
 * is inserted and the old relation is deleted. A participant-added message is sent before the
 * commit to the owner and, when the project shares or lets others manage participants, also to its
 * share targets. Any exception rolls back both the insert and the delete, is logged and sends a
 * failure message to the owner. The project is kept in a field so the failure path can reuse it;
 * the other fields are fixed at construction.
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
    public class MoveParticipantFromEntity : IRun
    {
        /// <summary>
        /// These readonly fields are set only by the three-argument constructor; the parameterless
        /// one leaves them at their defaults.
        /// </summary>
        private readonly Guid m_projectId;
        private readonly ProjectParticipant m_projectParticipant;
        private readonly EntityRelation m_oldRelation;
        private Entity.Project m_project;
        
        public MoveParticipantFromEntity() { }

        public MoveParticipantFromEntity(Guid projectId, ProjectParticipant projectParticipant, EntityRelation oldRelation)
        {
            m_projectId = projectId;
            m_projectParticipant = projectParticipant;
            m_oldRelation = oldRelation;
        }

        /// <summary>
        /// Adds the participant to the project, deletes the old entity relation, then notifies, all
        /// in one transaction.
        /// </summary>
        public object run()
        {
            var start = DateTime.UtcNow;
            m_logger.DebugFormat("start MoveParticipantFromEntity at {0}", start);

            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                try
                {
                    ctx.BeginTransaction();
                    // Kept in a field so the catch can name the project; if this read fails the catch
                    // names it by its id alone.
                    m_project = EntityDao<Entity.Project>.Read(ctx, m_projectId);
                    ProjectParticipantOps.InsertParticipant(ctx, m_projectParticipant);

                    // Read after the insert, so the list includes the moved participant.
                    var projectParticipants = ProjectParticipantOps.ReadProjectParticipants(ctx, m_project.Id);
                    var projectClientRecord = new ProjectClientRecord(m_project, ProjectMessageType.InsertParticipant, projectParticipants,
                                                                      new List<ProjectParticipant> { m_projectParticipant });

                    var users = new List<Guid>();
                    users.Add(m_project.OwnerId);

                    // Unlike InsertParticipant, the sharing flags come from the project read at
                    // the start of this run.
                    if (m_project.ShareParticipants || m_project.AllowManageParticipants)
                    {
                        var sharedToUsers = ProjectSharingOps.GetProjectSharedToUsers(ctx, m_project.Id);
                        users.AddRange(sharedToUsers);
                    }

                    //Delete old
                    EntityDao<EntityRelation>.Delete(ctx, m_oldRelation);

                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());

                    ctx.CommitTransaction();

                    var result = new RunReturnObject.RunReturnObj(true, "Project participant was moved successfully.");

                    var end = DateTime.UtcNow;
                    m_logger.DebugFormat("End MoveParticipantFromEntity at {0}, use {1} million seconds", end, (end - start).TotalMilliseconds);

                    return result;
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();
                    m_logger.Error("Failed to move entity to Project!", e);
                    // A project that was already read keeps its stored fields, so its owner
                    // receives the failure message.
                    m_project ??= new Entity.Project { Id = m_projectId };

                    var projectClientRecord = new ProjectClientRecord(m_project, ProjectMessageType.InsertParticipant, new List<ProjectParticipant> { m_projectParticipant });
                    ProjectCommon.SendProjectMessage(projectClientRecord, m_project.OwnerId, "Failed to insert Project participants!");

                    return new RunReturnObject.RunReturnObj(false, "");
                }
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
