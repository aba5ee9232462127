/*
 * Moves the given participant records from a source project to a destination project inside one
 * database transaction and notifies both sides. The source project's full participant list is read
 * before the delete, and the notification for the source is built from it and the moved records.
 * Each moved record then gets the destination project Id and is inserted, and the destination's
 * list is read again for its notification. Each notification goes to the project owner, plus
 * shared-to users when either sharing flag is set. Both messages are queued before the commit, so
 * a send failure rolls everything back.
 */
namespace PELDEBEX.ServerCluster.Project {
  using System;
  using System.Collections.Generic;
  using System.Reflection;

  using log4net;

  using PELDEBEX.ServerCluster.Application;
  using PELDEBEX.ServerCluster.Client;
  using PELDEBEX.ServerCluster.Database;
  using PELDEBEX.ServerCluster.Entity;

  /// <summary>
  /// Serializable with public fields and a parameterless constructor so the whole job can be
  /// serialized and its run method executed elsewhere.
  /// </summary>
  [Serializable]
  internal class MoveParticipant : IRun {
    private static readonly ILog m_logger = LogManager.GetLogger(
      MethodBase.GetCurrentMethod().DeclaringType);

    public Project SourceProject;

    public Project DestProject;

    /// <summary>
    /// The records being moved; run rewrites their ProjectId in place before inserting them.
    /// </summary>
    public List<ProjectParticipant> ProjectParticipants;

    public MoveParticipant() {}
  // Used by XML Serializer

    public MoveParticipant(Project sourceProject,
      Project destProject,
      List<ProjectParticipant> projectParticipants) {
      this.SourceProject = sourceProject;
      this.DestProject = destProject;
      this.ProjectParticipants = projectParticipants;
    }

    /// <summary>
    /// Returns a RunReturnObj that is true with a success text after commit, or false with an empty
    /// text after any exception.
    /// </summary>
    public object run() {
      Access access = Access.NewAccess("PELDEBEXAdminTools");
      try {
        access.BeginTransaction();
        // # read project participants
        List<ProjectParticipant> projectParticipants = ProjectParticipantOps.ReadProjectParticipants(
          access, this.SourceProject.Id);
        // # delete the project participants
        ProjectParticipantOps.RemoveParticipant(access,
          this.ProjectParticipants);
        // # send the project notification
        ProjectClientRecord sourceRecord = new ProjectClientRecord(this.SourceProject,
          ProjectMessageType.RemoveParticipant,
          projectParticipants,
          this.ProjectParticipants);
        // @@ send message to owner and project shared
        List<Guid> sourceUserIds = new List<Guid> {
          this.SourceProject.OwnerId
        };

        // The owner is always the first recipient; shared-to users are fetched and appended only
        // if ShareParticipants or AllowManageParticipants is set.
        if (this.SourceProject.ShareParticipants || this.SourceProject.AllowManageParticipants) {
          IList<Guid> projectShareUsers = ProjectSharingOps.GetProjectSharedToUsers(
            access, this.SourceProject.Id);
          sourceUserIds.AddRange(projectShareUsers);
        }

        // This overload lets send failures propagate, so a failed notification jumps to the catch
        // and undoes the removal.
        ProjectCommon.SendProjectMessage(sourceRecord, sourceUserIds.ToArray());

        // # add the project participants to destination project
        foreach (ProjectParticipant p in this.ProjectParticipants) {
          // Setting ProjectId on the same objects is what makes InsertParticipant write them under
          // the destination project.
          p.ProjectId = this.DestProject.Id;
        }
        ProjectParticipantOps.InsertParticipant(access,
          this.ProjectParticipants);
        // # send the project notification
        projectParticipants = ProjectParticipantOps.ReadProjectParticipants(access,
          this.DestProject.Id);
        // The list was read again after the insert, so it already includes the moved participants.
        ProjectClientRecord destRecord = new ProjectClientRecord(this.DestProject,
          ProjectMessageType.AddParticipant,
          projectParticipants,
          this.ProjectParticipants);
        // @@ send message to owner and project shared
        List<Guid> destUserIds = new List<Guid> {
          this.DestProject.OwnerId
        };

        if (this.DestProject.ShareParticipants || this.DestProject.AllowManageParticipants) {
          IList<Guid> projectShareUsers = ProjectSharingOps.GetProjectSharedToUsers(
            access, this.DestProject.Id);
          destUserIds.AddRange(projectShareUsers);
        }

        ProjectCommon.SendProjectMessage(destRecord, destUserIds.ToArray());
        access.CommitTransaction();
        RunReturnObject.RunReturnObj runreturnObj = new RunReturnObject.RunReturnObj(true,
          "Project participants were moved successfully.");
        return runreturnObj;
      } catch (Exception exception) {
        // Rolls back both the removal and the insert, leaving the participants in the source
        // project.
        access.RollbackTransaction();
        MoveParticipant.m_logger.Error("Failed to move Project participants!",
          exception);
        var cr = new ProjectClientRecord(this.SourceProject,
          ProjectMessageType.ExceptionMessage,
          this.ProjectParticipants);
        ProjectCommon.SendProjectMessage(cr,
          this.SourceProject.OwnerId,
          "Failed to move Project participants!");
        RunReturnObject.RunReturnObj runreturnObj = new RunReturnObject.RunReturnObj(false,
          "");
        return runreturnObj;
      } finally {
        // Runs on success and failure alike, releasing the access after commit or rollback.
        if (access != null) { access.Dispose(); }
      }
    }
  }
}
