/*
 * Shares setup and helpers for the Project tests. Each test starts from a deleted database file
 * and queue folder, reseeds two users and two entities, and reads results back through short-lived
 * Access connections and the JSON files on the queues. Parallel runs are turned off for the
 * assembly because every test uses the same file and folder names in the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Project.Tests
{
    /// <summary>
    /// A fresh database and queue folders for each test, holding the rows that the rest of the
    /// cluster owns: two users, two named entities with default addresses.
    /// </summary>
    public abstract class Cluster
    {
        protected const string MsgQueue = "queues/ToMsgServer";
        protected const string EmailQueue = "queues/ToEmailGateway";
        /// <summary>
        /// instanceOf keeps the first settings it receives, as InstanceOfKeepsTheFirstSettings
        /// checks, so this static field fixes the contact address and queue paths for every test.
        /// </summary>
        protected static readonly IProjectRequest Request = ProjectRequest.instanceOf("notice@example.test", true, MsgQueue, EmailQueue, true);

        protected readonly Guid Owner = Guid.NewGuid();
        protected readonly Guid SharedUser = Guid.NewGuid();
        protected readonly Guid EntityA = Guid.NewGuid();
        protected readonly Guid EntityB = Guid.NewGuid();

        /// <summary>
        /// xUnit creates a new instance for each test, so this constructor runs before every test
        /// and leaves empty tables and queues.
        /// </summary>
        protected Cluster()
        {
            File.Delete("PELDEBEXAdminTools.db");
            if (Directory.Exists("queues"))
                Directory.Delete("queues", true);
            // Each Sql call opens a new Access, whose schema script first creates the tables in
            // the fresh file.
            Sql("INSERT INTO User VALUES (@p0, 'Olive', 'Owner'), (@p1, 'Sam', 'Shared')", Owner, SharedUser);
            Sql("INSERT INTO Entity VALUES (@p0, 'Acme'), (@p1, 'Bolt')", EntityA, EntityB);
            Sql("INSERT INTO EmailAddress VALUES (@p0, 'acme@example.test', 1), (@p1, 'bolt@example.test', 1)", EntityA, EntityB);
        }

        protected static void Sql(string sql, params object[] values)
        {
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                access.Execute(sql, values);
        }

        protected static List<T> Column<T>(string sql, params object[] values)
        {
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                return access.Column<T>(sql, values);
        }

        /// <summary>Inserts a project through ProjectRequest and shares it to SharedUser.</summary>
        protected Entity.Project NewProject(string ticketId, bool shareParticipants = false, params Guid[] businessEntities)
        {
            var project = Request.InsertProject(new ProjectLong
            {
                Project = new Entity.Project { Name = "Bridge", TicketId = ticketId, OwnerId = Owner, ShareParticipants = shareParticipants },
                BusinessEntities = businessEntities.Select(id => new EntityBase { Id = id }).ToList()
            }).Project;
            // The message queue is cleared after the insert so that a test sees only the messages
            // of the step under test. The e-mail queue is left in place.
            Sql("INSERT INTO ProjectShare VALUES (@p0, @p1)", project.Id, SharedUser);
            if (Directory.Exists(MsgQueue))
                Directory.Delete(MsgQueue, true);
            return project;
        }

        protected static ProjectParticipant Participant(Guid projectId, Guid entity, bool sendNotification = true)
        {
            return new ProjectParticipant { ProjectId = projectId, ParticipantEntity = entity, SendNotification = sendNotification };
        }

        protected static List<Guid> Participants(Guid projectId)
        {
            return Column<Guid>("SELECT ParticipantEntity FROM ProjectParticipant WHERE ProjectId = @p0", projectId);
        }

        /// <summary>The bodies of the messages on a queue, in the order sent.</summary>
        protected static List<JsonElement> Messages(string queue)
        {
            if (!Directory.Exists(queue))
                return new List<JsonElement>();
            // Within one folder, sorting the full paths sorts by file name, which keeps the order
            // in which the messages were sent.
            return Directory.GetFiles(queue).OrderBy(f => f)
                .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("Body")).ToList();
        }

        protected static string Type(JsonElement message)
        {
            return message.GetProperty("Record").GetProperty("ProjectMessageType").GetString();
        }

        protected static Guid[] To(JsonElement message)
        {
            // A message whose ToUserIds is null is written as JSON null, and EnumerateArray throws
            // on that.
            return message.GetProperty("ToUserIds").EnumerateArray().Select(e => e.GetGuid()).ToArray();
        }
    }
}
