namespace PELDEBEX.ServerCluster.Project {
  using System;
  using System.Collections.Generic;

  using PELDEBEX.ServerCluster.Application;
  using PELDEBEX.ServerCluster.Client;
  using PELDEBEX.ServerCluster.Database;
  using PELDEBEX.ServerCluster.Entity;

  [Serializable]
  internal class MoveProject : IRun {
    private static readonly log4net.ILog logger
      = log4net.LogManager.GetLogger(typeof(MoveProject));

    public Project project;
    public ProjectParticipant oldProjectParticipant;
    public ProjectParticipant newProjectParticipant;

    public MoveProject() {}
  // Used by XML Serializer

    public MoveProject(Project project,
      ProjectParticipant oldProjectParticipant,
      ProjectParticipant newProjectParticipant) {
      this.project = project;
      this.oldProjectParticipant = oldProjectParticipant;
      this.newProjectParticipant = newProjectParticipant;
    }

    public object run() {
      Access access = Access.NewAccess("PELDEBEXAdminTools");
      try {
        access.BeginTransaction();
        Project p = EntityDao<Project>.Read(access,
          this.project.Id);
        if (p.OwnerId != this.project.OwnerId) {
          p.OwnerId = this.project.OwnerId;
          ProjectOps.Update(access,
            p);
        }
        ProjectParticipantOps.InsertParticipant(access,
          newProjectParticipant);
        List<ProjectParticipant> projectParticipants = ProjectParticipantOps.ReadProjectParticipants(
          access, this.project.Id);
        ProjectClientRecord projectClientRecord00 = new ProjectClientRecord(this.project,
          ProjectMessageType.AddParticipant,
          projectParticipants,
          new List<ProjectParticipant> {
            newProjectParticipant
          });
        IList<Guid> toUserIds = ProjectSharingOps.GetProjectSharedToUsers(
          access, this.project.Id);
        List<Guid> shareIds = new List<Guid>();
        shareIds.AddRange(toUserIds);
        shareIds.Add(this.project.OwnerId);
        ProjectCommon.SendProjectMessage(projectClientRecord00, shareIds.ToArray());
        IList<ProjectParticipant> projectParticipants1 = ProjectParticipantOps.ReadProjectParticipants(
          access, this.project.Id);
        ProjectParticipantOps.RemoveParticipant(access,
          new List<ProjectParticipant> {
            oldProjectParticipant
          });
        ProjectClientRecord projectClientRecord01 = new ProjectClientRecord(this.project,
          ProjectMessageType.RemoveParticipant,
          projectParticipants,
          new List<ProjectParticipant> {
            oldProjectParticipant
          });
        toUserIds = ProjectSharingOps.GetProjectSharedToUsers(
          access, this.project.Id);
        shareIds = new List<Guid>();
        shareIds.AddRange(toUserIds);
        shareIds.Add(this.project.OwnerId);
        ProjectCommon.SendProjectMessage(projectClientRecord01, shareIds.ToArray());
        access.CommitTransaction();
        RunReturnObject.RunReturnObj runreturnObj = new RunReturnObject.RunReturnObj(true,
          "Project was moved successfully.");
        return runreturnObj;
      } catch (Exception exception) {
        access.RollbackTransaction();
        logger.Error("Failed to move Project!",
          exception);
        Project p = new Project {
          Id = this.project.Id
        };
        ProjectClientRecord cr01 = new ProjectClientRecord(p, ProjectMessageType.ExceptionMessage,
          (List<ProjectParticipant>)null);
        ProjectCommon.SendProjectMessage(cr01,
          p.OwnerId,
          "Failed to move Project!");
        RunReturnObject.RunReturnObj runreturnObj = new RunReturnObject.RunReturnObj(false,
          "");
        return runreturnObj;
      } finally {
        if (access != null) { access.Dispose(); }
      }
    }
  }
}
