/*
 * Defines the plain data classes that Access stores, whose public field names double as column
 * names. It also holds direct queries on the Project table and a helper that files an owner under
 * an entity group. Enums are stored by name, so OwnerType.Project is written as the text
 * 'Project'.
 */
using System;
using System.Linq;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Entity
{
    public enum OwnerType
    {
        Project
    }

    public enum EntityType
    {
        Project
    }

    [Serializable]
    public class EntityBase
    {
        public Guid Id;
        public string Name;
    }

    [Serializable]
    public class Project : EntityBase
    {
        public string TicketId;
        public Guid OwnerId;
        public bool ShareParticipants;
        public bool AllowManageParticipants;
    }

    [Serializable]
    public class ProjectParticipant
    {
        /// <summary>
        /// Together with ParticipantEntity, this identifies a participant row; RemoveParticipant
        /// deletes rows by this pair.
        /// </summary>
        public Guid ProjectId;
        public Guid ParticipantEntity;
        public bool SendNotification;
    }

    [Serializable]
    public class EntityRelation
    {
        public Guid Id;
        public Guid ParentId;
        public Guid ChildId;
    }

    [Serializable]
    public class UserShort
    {
        public string FirstName;
        public string LastName;
    }

    [Serializable]
    public class Observer
    {
        public Guid ObserverId;
        public Guid GroupId;

        /// <summary>
        /// The class has no parameterless constructor, so it cannot satisfy the new() constraint of
        /// Access.Query; instances are built here and passed in, as UpdateLastReadRecordTime does.
        /// </summary>
        public Observer(Guid observerId, Guid groupId)
        {
            ObserverId = observerId;
            GroupId = groupId;
        }
    }

    /// <summary>Puts an owner, such as a project, into an entity group.</summary>
    [Serializable]
    public class EntityGroupRelation
    {
        public Guid GroupId;
        public Guid OwnerId;
        public OwnerType OwnerType;

        public EntityGroupRelation(Guid groupId, Guid ownerId, OwnerType ownerType)
        {
            GroupId = groupId;
            OwnerId = ownerId;
            OwnerType = ownerType;
        }

        public void Insert(Access access)
        {
            // Writes GroupId, OwnerId and OwnerType to the EntityGroupRelation table, with
            // OwnerType stored as its name.
            StandardOps<EntityGroupRelation>.Insert(access, this);
        }
    }

    public class ProjectOps
    {
        /// <summary>The project with this ticket id, or null.</summary>
        public static Project ProjectFromTicketId(Access access, string ticketId)
        {
            // If several projects share a ticket id, FirstOrDefault keeps only the first row
            // returned.
            return access.Query<Project>("SELECT Id, Name, TicketId, OwnerId, ShareParticipants, AllowManageParticipants FROM Project WHERE TicketId = @p0", ticketId).FirstOrDefault();
        }

        public static void Update(Access access, Project project)
        {
            // Writes every column except Id from the passed object, so fields left unset on it
            // overwrite the stored values with their defaults.
            access.Execute("UPDATE Project SET Name = @p1, TicketId = @p2, OwnerId = @p3, ShareParticipants = @p4, AllowManageParticipants = @p5 WHERE Id = @p0",
                project.Id, project.Name, project.TicketId, project.OwnerId, project.ShareParticipants, project.AllowManageParticipants);
        }
    }
}
