namespace PELDEBEX.ServerCluster.Project {
  using System;
  using System.Collections.Generic;
  using System.Reflection;

  using log4net;

  using PELDEBEX.ServerCluster.Application;
  using PELDEBEX.ServerCluster.Client;
  using PELDEBEX.ServerCluster.Common;
  using PELDEBEX.ServerCluster.Database;
  using PELDEBEX.ServerCluster.Entity;

  [Serializable]
  internal class MoveParticipantFromProject : IRun {
    private static readonly ILog m_logger = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

    public Guid ProjectId;

    public ProjectParticipant ProjectParticipant;
    public EntityRelation NewRelation;
    private Project m_project;

    public MoveParticipantFromProject() {}
  // Used by XML Serializer

    public MoveParticipantFromProject(Guid projectId,
      ProjectParticipant projectParticipant,
      EntityRelation newRelation) {
      this.ProjectId = projectId;
      this.ProjectParticipant = projectParticipant;
      this.NewRelation = newRelation;
    }

    public object run() {
      DateTime start = System.DateTime.UtcNow;

      m_logger.DebugFormat("start MoveParticipantFromProject at {0}", start);

      Access access = Access.NewAccess("PELDEBEXAdminTools");
      try {
        access.BeginTransaction();
        //# read project properties
        m_project = EntityDao<Project>.Read(access, this.ProjectId);
        // # read project participants
        System.Collections.Generic.List<ProjectParticipant> projectUsers = ProjectParticipantOps.ReadProjectParticipants(
          access, m_project.Id);
        // # delete the project participants
        ProjectParticipantOps.RemoveParticipant(access, new ProjectParticipant[] {
          ProjectParticipant
        });
        // # send the project notification
        ProjectClientRecord projectClientRecord01 = new ProjectClientRecord(m_project,
          ProjectMessageType.RemoveParticipant,
          projectUsers,
          new System.Collections.Generic.List<ProjectParticipant>() {
            ProjectParticipant
          });
        // @@ send message to owner and project shared
        System.Collections.Generic.List<Guid> toUserIds = new System.Collections.Generic.List<Guid> {
          m_project.OwnerId
        };

        if (m_project.ShareParticipants || m_project.AllowManageParticipants) {
          IList<Guid> projectShareUsers = ProjectSharingOps.GetProjectSharedToUsers(
            access, m_project.Id);
          toUserIds.AddRange(projectShareUsers);
        }
        ProjectCommon.SendProjectMessage(projectClientRecord01, toUserIds.ToArray());

        // # save folder relation
        EntityDao<EntityRelation>.Insert(access, this.NewRelation);
        access.CommitTransaction();
        RunReturnObject.RunReturnObj runreturnObj = new RunReturnObject.RunReturnObj(true,
          "Project participant was moved successfully.");
        DateTime end = System.DateTime.UtcNow;
        m_logger.DebugFormat("End MoveParticipantFromProject at {0}, use {1} million seconds",
          end, (end - start).TotalMilliseconds);
        return runreturnObj;
      } catch (Exception x) {
        access.RollbackTransaction();
        m_logger.Error("Failed to move entity to Project!",
          x);

        ProjectClientRecord projectClientRecord00 = new ProjectClientRecord(m_project,
          ProjectMessageType.AddParticipant,
          new System.Collections.Generic.List<ProjectParticipant>() {
            ProjectParticipant
          });
        ProjectCommon.SendProjectMessage(projectClientRecord00,
          m_project.OwnerId,
          "Failed to insert Project participants!");
        RunReturnObject.RunReturnObj runreturnObj = new RunReturnObject.RunReturnObj(false,
          "");
        return runreturnObj;
      } finally {
        if (access != null) { access.Dispose(); }
      }
    }
  }
}
