/*
 * Declares how the application server reaches a request handler and the Project module's jobs.
 * IRun is one handler that returns its result. IProjectRequest lists each project job, from
 * storing, updating and deleting a project to moving participants between projects, and between
 * projects and entity relations.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Application
{
    /// <summary>One request handler: does its work and returns its result.</summary>
    public interface IRun
    {
        /// <summary>
        /// Returns object, so the interface does not fix the type of a handler's result.
        /// </summary>
        object run();
    }

    /// <summary>The jobs of the Project module, as the application server calls them.</summary>
    public interface IProjectRequest
    {
        /// <summary>
        /// The tests read the stored project, with its newly set Id, from the Project field of the
        /// returned value.
        /// </summary>
        ProjectLong InsertProject(ProjectLong project);
        void DeleteProject(Guid projectId, Guid userId);
        void InsertParticipant(Entity.Project project, List<ProjectParticipant> projectParticipants);
        void RemoveParticipant(Entity.Project project, List<ProjectParticipant> projectParticipants);
        void MoveParticipant(Entity.Project sourceProject, Entity.Project destProject, List<ProjectParticipant> projectParticipants);
        void UpdateProject(ProjectLong project);
        void MoveProject(Entity.Project project, ProjectParticipant oldProjectParticipant, ProjectParticipant newProjectParticipant);
        void MoveParticipantFromEntity(Guid projectId, ProjectParticipant projectParticipant, EntityRelation oldRelation);
        void MoveParticipantFromProject(Guid projectId, ProjectParticipant projectParticipant, EntityRelation newRelation);
    }
}
