/*
 * Exposes project operations as a process-wide singleton. Each method builds the matching run
 * object and runs it synchronously on the calling thread. instanceOf creates the single instance
 * under a lock on the first call and copies its settings into the static Constants fields; later
 * calls return that instance and ignore their arguments. The void methods discard what run
 * returns, so their callers see no success flag.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Project.RunReturnObject;

namespace PELDEBEX.ServerCluster.Project
{
    [Serializable]
    public class ProjectRequest : IProjectRequest
    {
        private static ProjectRequest m_instance;

        /// <summary>
        /// Null until instanceOf has been called.
        /// </summary>
        public static IProjectRequest Instance { get { return m_instance; } }

        /// <summary>
        /// For example, a first call with sendNotifyEmail true and a second call with false leaves
        /// the setting true, because the constructor runs only once.
        /// </summary>
        public static ProjectRequest instanceOf(string contactEmail, bool sendNotifyEmail, string toMsgServerQueuePath, string toEmailGatewayQueuePath, bool sendUserNotifyEmail)
        {
            lock(m_instanceLock)
            {
                // The null check sits inside the lock, so two threads calling at the same time
                // still create only one instance.
                if (m_instance == null)
                    m_instance = new ProjectRequest(contactEmail, sendNotifyEmail, toMsgServerQueuePath, toEmailGatewayQueuePath, sendUserNotifyEmail);

                return m_instance;
            }
        }

        /// <summary>
        /// Private, so an instance can only be created through instanceOf, and each setting reaches
        /// Constants only here.
        /// </summary>
        private ProjectRequest(string contactEmail, bool sendNotifyEmail, string toMsgServerQueuePath, string toEmailGatewayQueuePath, bool sendUserNotifyEmail)
        {
            Constants.ContactEmail = contactEmail;
            Constants.SendNotifyEmail = sendNotifyEmail;
            Constants.ToEmailGatewayQueuePath = toEmailGatewayQueuePath;
            Constants.ToMsgServerQueuePath = toMsgServerQueuePath;
            Constants.SendUserNotifyEmail = sendUserNotifyEmail;
        }

        //Insert Project
        public ProjectLong InsertProject(ProjectLong project)
        {
            // Returns the same object that was passed in; after a successful insert, its
            // Project.Id holds the id the insert produced.
            InsertProject i = new InsertProject(project);
            i.run();
            return i.Project;
        }

        //Delete Project
        public void DeleteProject(Guid projectId, Guid userId)
        {
            DeleteProject d = new DeleteProject(projectId, userId);
            d.run();
        }
        public void InsertParticipant(Entity.Project project, List<ProjectParticipant> projectParticipants)
        {
            InsertParticipant d = new InsertParticipant(project, projectParticipants);
            d.run();
        }
        public void RemoveParticipant(Entity.Project project, List<ProjectParticipant> projectParticipants)
        {
            RemoveParticipant d = new RemoveParticipant(project, projectParticipants);
            d.run();
        }
        public void MoveParticipant(Entity.Project sourceProject, Entity.Project destProject, List<ProjectParticipant> projectParticipants)
        {
            MoveParticipant d = new MoveParticipant(sourceProject, destProject, projectParticipants);
            d.run();
        }
        public void UpdateProject(ProjectLong project)
        {
            UpdateProject d = new UpdateProject(project);
            d.run();
        }
        public void MoveProject(Entity.Project project, ProjectParticipant oldProjectParticipant, ProjectParticipant newProjectParticipant)
        {
            MoveProject m = new MoveProject(project, oldProjectParticipant, newProjectParticipant);
            m.run();
        }

        public void MoveParticipantFromEntity(Guid projectId, ProjectParticipant projectParticipant, EntityRelation oldRelation)
        {
            MoveParticipantFromEntity run = new MoveParticipantFromEntity(projectId, projectParticipant, oldRelation);
            run.run();
        }

        public void MoveParticipantFromProject(Guid projectId, ProjectParticipant projectParticipant, EntityRelation newRelation)
        {
            MoveParticipantFromProject run = new MoveParticipantFromProject(projectId, projectParticipant, newRelation);
            run.run();
        }
        
        //singleton
        private static readonly object m_instanceLock = new object();
    }

    namespace RunReturnObject
    {
        /// <summary>
        /// A false Success with an empty Message comes from a run's catch path; the
        /// duplicate-ticket case in InsertProject instead returns its reason as the Message.
        /// </summary>
        [Serializable]
        //the return object from send request function
        public class RunReturnObj
        {
            public bool Success;
            public string Message;

            public RunReturnObj()
            {
            }

            public RunReturnObj(bool success, string message)
            {
                Success = success;
                Message = message;
            }
        }
    }

}
