using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Project.Example
{
    /// <summary>
    /// Does the application server's part: sets the module up, stores the rows that the rest of the
    /// cluster owns, runs a few jobs and prints the messages that landed on the queues. It starts
    /// from an empty database and empty queues in the working directory each time.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            File.Delete("PELDEBEXAdminTools.db");
            if (Directory.Exists("queues"))
                Directory.Delete("queues", true);
            ProjectRequest.instanceOf("projects@example.test", true, "queues/ToMsgServer", "queues/ToEmailGateway", true);

            Guid owner = Guid.NewGuid(), sharedUser = Guid.NewGuid(), acme = Guid.NewGuid(), bolt = Guid.NewGuid();
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
            {
                access.Execute("INSERT INTO User VALUES (@p0, 'Olive', 'Owner')", owner);
                access.Execute("INSERT INTO Entity VALUES (@p0, 'Acme Ltd'), (@p1, 'Bolt & Co')", acme, bolt);
                access.Execute("INSERT INTO EmailAddress VALUES (@p0, 'acme@example.test', 1), (@p1, 'bolt@example.test', 1)", acme, bolt);
            }

            var project = ProjectRequest.Instance.InsertProject(new ProjectLong
            {
                Project = new Entity.Project { Name = "Harbour bridge", TicketId = "EX-1", OwnerId = owner },
                BusinessEntities = new List<EntityBase> { new EntityBase { Id = acme } }
            }).Project;
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                access.Execute("INSERT INTO ProjectShare VALUES (@p0, @p1)", project.Id, sharedUser);

            var participants = new List<ProjectParticipant> { new ProjectParticipant { ProjectId = project.Id, ParticipantEntity = bolt, SendNotification = true } };
            ProjectRequest.Instance.InsertParticipant(project, participants);
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                ProjectCommon.SendEmailToParticipants(access, participants, ProjectMessageType.AddParticipant, project, participants);

            foreach (var file in Directory.GetFiles("queues", "*.json", SearchOption.AllDirectories).OrderBy(f => Path.GetFileName(f)))
                Console.WriteLine("{0}:\n{1}\n", file, File.ReadAllText(file));
        }
    }
}
