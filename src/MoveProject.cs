/*
 * Applies a new owner and swaps one participant for another in one transaction. It then notifies
 * the owner, the share targets and the observers of the project's business entity groups. The
 * stored project is updated only when the given owner differs from it. The old participant is
 * removed and the new one inserted. For each distinct group that has observers, every observer is
 * added to the recipients and has its last-read time updated, and the group gets one relation row
 * for the project. Any exception rolls back all of this, is logged and sends a failure message to
 * the given owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Project.RunReturnObject;

namespace PELDEBEX.ServerCluster.Project
{
    [Serializable]
    public class MoveProject : IRun
    {
        public Entity.Project Project;
        public ProjectParticipant OldProjectParticipant;
        public ProjectParticipant NewProjectParticipant;

        public MoveProject(){}

        public MoveProject(Entity.Project project, ProjectParticipant oldProjectParticipant, ProjectParticipant newProjectParticipant)
        {
            Project = project;
            OldProjectParticipant = oldProjectParticipant;
            NewProjectParticipant = newProjectParticipant;
        }

        public object run()
        {
            using (var ctx = Access.NewAccess("PELDEBEXAdminTools"))
            {
                try
                {
                    ctx.BeginTransaction();
                    // Stores the given owner where it differs from the stored one.
                    var storedProject = EntityDao<Entity.Project>.Read(ctx, Project.Id);
                    if (storedProject.OwnerId != Project.OwnerId)
                    {
                        storedProject.OwnerId = Project.OwnerId;
                        Entity.ProjectOps.Update(ctx, storedProject);
                    }

                    ProjectParticipantOps.RemoveParticipant(ctx, OldProjectParticipant);
                    ProjectParticipantOps.InsertParticipant(ctx, NewProjectParticipant);

                    // Read after the swap, so the list holds the new participant and not the old
                    // one.
                    var projectParticipants = ProjectParticipantOps.ReadProjectParticipants(ctx, Project.Id);
                    // The change list names the old participant first and the new one second.
                    var projectClientRecord = new ProjectClientRecord(Project, ProjectMessageType.MoveProject, projectParticipants, new List<ProjectParticipant> { OldProjectParticipant, NewProjectParticipant });

                    var users = new List<Guid>();
                    users.Add(Project.OwnerId);

                    // DistinctBy keeps the first group for each id, so a group linked more than
                    // once is handled once; the dictionary is used only for its keys.
                    var entityGroupIds = Client.ProjectOps.ReadBusinessEntityGroups(ctx, Project.Id)
                                                        .DistinctBy(s => s.Id).ToDictionary(s => s.Id, s => s);

                    var sharedToUsers = ProjectSharingOps.GetProjectSharedToUsers(ctx, Project.Id);
                    // Share targets are added with no check of the sharing flags, unlike the
                    // participant operations.
                    users.AddRange(sharedToUsers);

                    foreach (var customGroup in entityGroupIds.Keys)
                    {
                        bool isInserted = false;
                        var observerIds = ObserverOps.ReadObserverIdsFromGroup(ctx, customGroup);
                        // A group with no observers gets no relation row and adds no recipients.
                        foreach (var observerId in observerIds)
                        {
                            // Recipients are not deduplicated, so an observer of two groups is
                            // listed twice.
                            users.Add(observerId);
                            ObserverOps.UpdateLastReadRecordTime(ctx, new Observer(observerId, customGroup));

                            // Each group with at least one observer gets one relation row.
                            if (!isInserted)
                            {
                                new EntityGroupRelation(customGroup, Project.Id, OwnerType.Project).Insert(ctx);
                                isInserted = true;
                            }
                        }
                    }
                    
                    ProjectCommon.SendProjectMessage(projectClientRecord, users.ToArray());
                    ctx.CommitTransaction();

                    return new RunReturnObj(true, "Project was moved successfully.");
                }
                catch (Exception e)
                {
                    ctx.RollbackTransaction();
                    m_logger.Error("Failed to move Project!", e);
                    // The failure record is built from the project as given, not from the stored
                    // one.
                    var projectClientRecord = new ProjectClientRecord(Project, ProjectMessageType.MoveProject, new List<ProjectParticipant> { OldProjectParticipant, NewProjectParticipant });
                    ProjectCommon.SendProjectMessage(projectClientRecord, Project.OwnerId, "Failed to move project!");

                    return new RunReturnObj(false, "");
                }
            }
        }
        private static readonly ILog m_logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
