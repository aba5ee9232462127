/*
 * Holds the Project module's data operations on an Access connection and the record that tells
 * users' clients of a project change. ProjectOps keeps a project row together with EntityRelation
 * rows whose child is the project and whose parent is a business entity. ProjectParticipantOps,
 * ProjectSharingOps, ObserverOps, UserOps and EntityOps each read or change one table with
 * parameterised SQL. None of these methods opens, commits or disposes the connection or a
 * transaction, so their statements run in whatever transaction the caller's Access holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Client
{
    /// <summary>
    /// Access binds enums by their names and the queues write them as strings, so renaming a member
    /// changes the stored and sent text, for example "AddParticipant".
    /// </summary>
    public enum ProjectMessageType
    {
        InsertProject,
        UpdateProject,
        DeleteProject,
        MoveProject,
        InsertParticipant,
        AddParticipant,
        RemoveParticipant,
        ExceptionMessage,
        CreateProject,
        SuspendProject,
        ResumeProject,
        AddRelation
    }

    /// <summary>What the users' clients are told of a project change.</summary>
    [Serializable]
    public class ProjectClientRecord
    {
        public Entity.Project Project;
        public ProjectMessageType ProjectMessageType;
        public List<ProjectParticipant> ProjectParticipants;
        public List<ProjectParticipant> ChangedProjectParticipants;
        public List<EntityBase> BusinessEntities;
        public string ExceptionMessage;

        /// <summary>
        /// Leaves ChangedProjectParticipants, BusinessEntities and ExceptionMessage null. The two
        /// longer constructors call this one first and then set one of those lists.
        /// </summary>
        public ProjectClientRecord(Entity.Project project, ProjectMessageType projectMessageType, List<ProjectParticipant> projectParticipants)
        {
            Project = project;
            ProjectMessageType = projectMessageType;
            ProjectParticipants = projectParticipants;
        }

        public ProjectClientRecord(Entity.Project project, ProjectMessageType projectMessageType, List<ProjectParticipant> projectParticipants, List<ProjectParticipant> changedProjectParticipants)
            : this(project, projectMessageType, projectParticipants)
        {
            ChangedProjectParticipants = changedProjectParticipants;
        }

        /// <summary>
        /// Differs from the overload above only in the type of its fourth list, so a call that
        /// passes a bare null there needs a cast to pick one of them.
        /// </summary>
        public ProjectClientRecord(Entity.Project project, ProjectMessageType projectMessageType, List<ProjectParticipant> projectParticipants, List<EntityBase> businessEntities)
            : this(project, projectMessageType, projectParticipants)
        {
            BusinessEntities = businessEntities;
        }
    }

    /// <summary>A project with its business entities, each kept as an EntityRelation whose child is the project.</summary>
    public class ProjectOps
    {
        /// <summary>
        /// Overwrites any Id already on the project with a new Guid, stores the row and then one
        /// EntityRelation per business entity. BusinessEntities must not be null, because the loop
        /// enumerates it. The new Id is both returned and left on project.Project.
        /// </summary>
        public static Guid Insert(Access access, ProjectLong project)
        {
            project.Project.Id = Guid.NewGuid();
            EntityDao<Entity.Project>.Insert(access, project.Project);
            InsertBusinessRelations(access, project);
            return project.Project.Id;
        }

        /// <summary>
        /// Still returns a ProjectLong when no project row exists. Project is then null and
        /// BusinessEntities is an empty list.
        /// </summary>
        public static ProjectLong Read(Access access, Guid projectId)
        {
            return new ProjectLong
            {
                Project = EntityDao<Entity.Project>.Read(access, projectId),
                BusinessEntities = ReadBusinessRelations(access, projectId)
            };
        }

        /// <summary>
        /// Replaces the business relations wholesale: it deletes every relation whose child is the
        /// project, then inserts one per entry. For example, relations to A and B updated with
        /// BusinessEntities [B] leave one new row for B with a fresh Id.
        /// </summary>
        public static void Update(Access access, ProjectLong project)
        {
            Entity.ProjectOps.Update(access, project.Project);
            access.Execute("DELETE FROM EntityRelation WHERE ChildId = @p0", project.Project.Id);
            InsertBusinessRelations(access, project);
        }

        /// <summary>Removes the project with its participants and business relations.</summary>
        public static void Delete(Access access, Guid projectId, Guid userId)
        {
            // Removes the rows that point at the project before the project row itself.
            // ProjectShare rows are not touched here; RemoveAllShare clears them.
            access.Execute("DELETE FROM ProjectParticipant WHERE ProjectId = @p0", projectId);
            access.Execute("DELETE FROM EntityRelation WHERE ChildId = @p0", projectId);
            access.Execute("DELETE FROM Project WHERE Id = @p0", projectId);
        }

        public static List<EntityBase> ReadBusinessRelations(Access access, Guid projectId)
        {
            // The left join keeps a relation whose parent has no Entity row; its Name then comes
            // back null. The alias maps ParentId onto EntityBase.Id for Query.
            return access.Query<EntityBase>("SELECT r.ParentId AS Id, e.Name FROM EntityRelation r LEFT JOIN Entity e ON e.Id = r.ParentId WHERE r.ChildId = @p0", projectId);
        }

        /// <summary>The groups that the project's business entities belong to.</summary>
        public static List<EntityBase> ReadBusinessEntityGroups(Access access, Guid projectId)
        {
            // DISTINCT folds a group reached through several business entities into one row. The
            // inner join drops any entity that has no group relation.
            return access.Query<EntityBase>("SELECT DISTINCT g.GroupId AS Id, e.Name FROM EntityRelation r JOIN EntityGroupRelation g ON g.OwnerId = r.ParentId LEFT JOIN Entity e ON e.Id = g.GroupId WHERE r.ChildId = @p0", projectId);
        }

        private static void InsertBusinessRelations(Access access, ProjectLong project)
        {
            // Every relation gets a fresh Id, so running this twice for the same project stores
            // duplicate parent-child pairs.
            foreach (var entity in project.BusinessEntities)
                EntityDao<EntityRelation>.Insert(access, new EntityRelation { Id = Guid.NewGuid(), ParentId = entity.Id, ChildId = project.Project.Id });
        }
    }

    public class ProjectParticipantOps
    {
        public static List<ProjectParticipant> ReadProjectParticipants(Access access, Guid projectId)
        {
            // The selected column names match ProjectParticipant's fields, which Access.Query
            // needs in order to map each column.
            return access.Query<ProjectParticipant>("SELECT ProjectId, ParticipantEntity, SendNotification FROM ProjectParticipant WHERE ProjectId = @p0", projectId);
        }

        public static void InsertParticipant(Access access, ProjectParticipant projectParticipant)
        {
            // StandardOps builds the statement from the class: an insert into the
            // ProjectParticipant table with ProjectId, ParticipantEntity and SendNotification as
            // the columns.
            StandardOps<ProjectParticipant>.Insert(access, projectParticipant);
        }

        public static void InsertParticipant(Access access, IEnumerable<ProjectParticipant> projectParticipants)
        {
            foreach (var projectParticipant in projectParticipants)
                InsertParticipant(access, projectParticipant);
        }

        public static void RemoveParticipant(Access access, ProjectParticipant projectParticipant)
        {
            // Matches only on the project and the entity, so SendNotification on the passed
            // participant plays no part. A pair that has no row deletes nothing.
            access.Execute("DELETE FROM ProjectParticipant WHERE ProjectId = @p0 AND ParticipantEntity = @p1", projectParticipant.ProjectId, projectParticipant.ParticipantEntity);
        }

        public static void RemoveParticipant(Access access, IEnumerable<ProjectParticipant> projectParticipants)
        {
            foreach (var projectParticipant in projectParticipants)
                RemoveParticipant(access, projectParticipant);
        }
    }

    public class ProjectSharingOps
    {
        public static IList<Guid> GetProjectSharedToUsers(Access access, Guid projectId)
        {
            // The SQL has no ORDER BY, so the ids come back in whatever order SQLite returns them.
            return access.Column<Guid>("SELECT UserId FROM ProjectShare WHERE ProjectId = @p0", projectId);
        }

        public static void RemoveAllShare(Access access, Guid projectId)
        {
            access.Execute("DELETE FROM ProjectShare WHERE ProjectId = @p0", projectId);
        }
    }

    public class ObserverOps
    {
        public static List<Guid> ReadObserverIdsFromGroup(Access access, Guid groupId)
        {
            return access.Column<Guid>("SELECT ObserverId FROM Observer WHERE GroupId = @p0", groupId);
        }

        public static void UpdateLastReadRecordTime(Access access, Observer observer)
        {
            // Binds the current UTC time as a DateTime. A pair of observer and group that has no
            // row changes nothing.
            access.Execute("UPDATE Observer SET LastReadRecordTime = @p0 WHERE ObserverId = @p1 AND GroupId = @p2", DateTime.UtcNow, observer.ObserverId, observer.GroupId);
        }
    }

    public class UserOps
    {
        /// <summary>The user, or null; the flag asks for nothing more here.</summary>
        public static UserShort UserFromUserId(Access access, Guid userId, bool full)
        {
            // Selects only the two name columns, so the result carries names and nothing else. An
            // unknown id gives null through FirstOrDefault.
            return access.Query<UserShort>("SELECT FirstName, LastName FROM User WHERE Id = @p0", userId).FirstOrDefault();
        }
    }

    public class EntityOps
    {
        public static string GetEntityName(Access access, Guid entityId)
        {
            // Gives null for an unknown entity and also for a row whose Name is null.
            return access.Column<string>("SELECT Name FROM Entity WHERE Id = @p0", entityId).FirstOrDefault();
        }
    }
}
