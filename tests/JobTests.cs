/*
 * Exercises each ProjectRequest job and the ProjectCommon senders against the SQLite file and the
 * folder queues, checking the rows left behind and the records or mails queued. Most tests build
 * their project through NewProject, which clears that insert's message, so the message queue holds
 * only what the tested job sends. The mail tests read the e-mail queue instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Property;
using Xunit;

namespace PELDEBEX.ServerCluster.Project.Tests
{
    /// <summary>One test a job, through ProjectRequest and ProjectCommon.</summary>
    public class JobTests : Cluster
    {
        [Fact]
        public void InstanceOfKeepsTheFirstSettings()
        {
            // A second call with other settings returns the same instance and keeps the contact
            // address and queue path from the first call.
            Assert.Same(Request, ProjectRequest.instanceOf("other@example.test", false, "other", "other", false));
            Assert.Same(Request, ProjectRequest.Instance);
            Assert.Equal("notice@example.test", Constants.ContactEmail);
            Assert.Equal(EmailQueue, Constants.ToEmailGatewayQueuePath);
        }

        [Fact]
        public void InsertProjectStoresTheProjectAndItsBusinessRelations()
        {
            var project = Request.InsertProject(new ProjectLong
            {
                Project = new Entity.Project { Name = "Bridge", TicketId = "T-1", OwnerId = Owner },
                BusinessEntities = new List<EntityBase> { new EntityBase { Id = EntityA } }
            }).Project;

            Assert.Equal(new[] { "Bridge" }, Column<string>("SELECT Name FROM Project WHERE Id = @p0", project.Id));
            // The project is the child of each relation and the business entity is its parent.
            Assert.Equal(new[] { EntityA }, Column<Guid>("SELECT ParentId FROM EntityRelation WHERE ChildId = @p0", project.Id));
            var message = Messages(MsgQueue).Single();
            Assert.Equal("InsertProject", Type(message));
            // The insert is told to the owner alone; the share row is added only later, in
            // NewProject.
            Assert.Equal(new[] { Owner }, To(message));
        }

        [Fact]
        public void UpdateProjectChangesTheRowTellsAndLogsEachShare()
        {
            var project = NewProject("T-1", false, EntityA);
            project.Name = "Tunnel";
            // The new list [EntityB] replaces the EntityA relation instead of adding to it.
            Request.UpdateProject(new ProjectLong { Project = project, BusinessEntities = new List<EntityBase> { new EntityBase { Id = EntityB } } });

            Assert.Equal(new[] { "Tunnel" }, Column<string>("SELECT Name FROM Project WHERE Id = @p0", project.Id));
            Assert.Equal(new[] { EntityB }, Column<Guid>("SELECT ParentId FROM EntityRelation WHERE ChildId = @p0", project.Id));
            var message = Messages(MsgQueue).Single();
            Assert.Equal("UpdateProject", Type(message));
            // The assertion depends on the order of recipients: the shared user first, then the
            // owner.
            Assert.Equal(new[] { SharedUser, Owner }, To(message));
            // The log row is keyed to the shared user but carries the owner's name, first and last
            // joined by a space.
            Assert.Equal(new[] { "Olive Owner" }, Column<string>("SELECT UserName FROM EventLog WHERE UserId = @p0", SharedUser));
        }

        [Fact]
        public void DeleteProjectRemovesEverythingAndTellsWhatWasThere()
        {
            var project = NewProject("T-1", false, EntityA);
            Request.InsertParticipant(project, new List<ProjectParticipant> { Participant(project.Id, EntityB) });
            Request.DeleteProject(project.Id, Owner);

            // Each entry completes the query, for example "SELECT 1 FROM Project WHERE Id = @p0".
            foreach (var table in new[] { "Project WHERE Id", "ProjectParticipant WHERE ProjectId", "EntityRelation WHERE ChildId", "ProjectShare WHERE ProjectId" })
                Assert.Empty(Column<long>("SELECT 1 FROM " + table + " = @p0", project.Id));
            // Last is used because InsertParticipant put its own message on the queue first.
            var message = Messages(MsgQueue).Last();
            Assert.Equal("DeleteProject", Type(message));
            // The DeleteProject record still carries the participants and business entities that
            // existed before the rows were removed.
            Assert.Equal(EntityB, message.GetProperty("Record").GetProperty("ProjectParticipants")[0].GetProperty("ParticipantEntity").GetGuid());
            Assert.Equal(EntityA, message.GetProperty("Record").GetProperty("BusinessEntities")[0].GetProperty("Id").GetGuid());
        }

        [Fact]
        public void InsertAndRemoveParticipantTellTheOwner()
        {
            var project = NewProject("T-1");
            Request.InsertParticipant(project, new List<ProjectParticipant> { Participant(project.Id, EntityA), Participant(project.Id, EntityB) });
            Assert.Equal(2, Participants(project.Id).Count);

            Request.RemoveParticipant(project, new List<ProjectParticipant> { Participant(project.Id, EntityA) });
            Assert.Equal(new[] { EntityB }, Participants(project.Id));
            var messages = Messages(MsgQueue);
            // One message is sent per call, not per participant: inserting two participants gives
            // a single InsertParticipant message.
            Assert.Equal(new[] { "InsertParticipant", "RemoveParticipant" }, messages.Select(Type));
            Assert.All(messages, m => Assert.Equal(new[] { Owner }, To(m)));
        }

        [Fact]
        public void MoveParticipantTellsSourceAndDestination()
        {
            var source = NewProject("T-1");
            var destination = NewProject("T-2");
            Request.InsertParticipant(source, new List<ProjectParticipant> { Participant(source.Id, EntityA) });
            Request.MoveParticipant(source, destination, new List<ProjectParticipant> { Participant(source.Id, EntityA) });

            Assert.Empty(Participants(source.Id));
            Assert.Equal(new[] { EntityA }, Participants(destination.Id));
            // After the earlier InsertParticipant, the move adds a RemoveParticipant and then an
            // AddParticipant, in that order.
            Assert.Equal(new[] { "InsertParticipant", "RemoveParticipant", "AddParticipant" }, Messages(MsgQueue).Select(Type));
        }

        [Fact]
        public void MoveProjectSwapsParticipantsStoresOwnerAndLinksEachObservedGroup()
        {
            var project = NewProject("T-1", false, EntityA);
            Guid group = Guid.NewGuid(), group2 = Guid.NewGuid(), unobserved = Guid.NewGuid(), observer = Guid.NewGuid(), newOwner = Guid.NewGuid();
            // EntityA belongs to three groups, but only group and group2 get an observer below.
            Sql("INSERT INTO EntityGroupRelation VALUES (@p0, @p3, 'Entity'), (@p1, @p3, 'Entity'), (@p2, @p3, 'Entity')", group, group2, unobserved, EntityA);
            Sql("INSERT INTO Observer (ObserverId, GroupId) VALUES (@p0, @p1), (@p0, @p2)", observer, group, group2);
            Request.InsertParticipant(project, new List<ProjectParticipant> { Participant(project.Id, EntityA) });

            project.OwnerId = newOwner;
            Request.MoveProject(project, Participant(project.Id, EntityA), Participant(project.Id, EntityB));

            Assert.Equal(new[] { EntityB }, Participants(project.Id));
            Assert.Equal(new[] { newOwner }, Column<Guid>("SELECT OwnerId FROM Project WHERE Id = @p0", project.Id));
            // Only the two observed groups are linked to the project. Sorting both sides makes the
            // comparison ignore row order.
            Assert.Equal(new[] { group, group2 }.OrderBy(g => g), Column<Guid>("SELECT GroupId FROM EntityGroupRelation WHERE OwnerId = @p0 AND OwnerType = 'Project'", project.Id).OrderBy(g => g));
            // Every observer row is stamped, and the column reads back as text.
            Assert.All(Column<string>("SELECT LastReadRecordTime FROM Observer"), Assert.NotNull);
            var message = Messages(MsgQueue).Last();
            Assert.Equal("MoveProject", Type(message));
            // The observer appears twice, once for each observed group, after the new owner and
            // the shared user.
            Assert.Equal(new[] { newOwner, SharedUser, observer, observer }, To(message));
        }

        [Fact]
        public void MoveParticipantFromEntityAndBackMovesTheRelation()
        {
            var project = NewProject("T-1");
            Guid folder = Guid.NewGuid();
            var oldRelation = new EntityRelation { Id = Guid.NewGuid(), ParentId = folder, ChildId = EntityA };
            // EntityA starts as the child of a folder entity.
            Sql("INSERT INTO EntityRelation VALUES (@p0, @p1, @p2)", oldRelation.Id, folder, EntityA);

            Request.MoveParticipantFromEntity(project.Id, Participant(project.Id, EntityA), oldRelation);
            Assert.Equal(new[] { EntityA }, Participants(project.Id));
            // Moving the entity into the project deletes its relation to the folder.
            Assert.Empty(Column<Guid>("SELECT Id FROM EntityRelation WHERE ChildId = @p0", EntityA));

            Request.MoveParticipantFromProject(project.Id, Participant(project.Id, EntityA), oldRelation);
            Assert.Empty(Participants(project.Id));
            // Moving it back recreates a relation with the same folder as parent.
            Assert.Equal(new[] { folder }, Column<Guid>("SELECT ParentId FROM EntityRelation WHERE ChildId = @p0", EntityA));
            var messages = Messages(MsgQueue);
            // The two moves are reported as InsertParticipant and then RemoveParticipant.
            Assert.Equal(new[] { "InsertParticipant", "RemoveParticipant" }, messages.Select(Type));
            Assert.Equal(EntityA, messages[1].GetProperty("Record").GetProperty("ProjectParticipants")[0].GetProperty("ParticipantEntity").GetGuid());
        }

        [Fact]
        public void SendEmailToParticipantsMailsEachDefaultAddress()
        {
            // The project is never stored; only its name is used in the mails.
            var project = new Entity.Project { Name = "Bridge" };
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                ProjectCommon.SendEmailToParticipants(access, new[] { Participant(project.Id, EntityA), Participant(project.Id, EntityB) },
                    ProjectMessageType.CreateProject, project, null);

            var mails = Messages(EmailQueue).Select(m => m.GetProperty("MailMsg")).ToList();
            // The addresses are sorted before comparing, so the order in which the mails were sent
            // is not checked.
            Assert.Equal(new[] { "acme@example.test", "bolt@example.test" }, mails.Select(m => m.GetProperty("ToEmail").GetString()).OrderBy(a => a));
            Assert.All(mails, m => Assert.Equal("notice@example.test", m.GetProperty("FromEmail").GetString()));
            // The project name appears in quotes both in the body text and in the HTML title.
            Assert.Contains("The project 'Bridge' has been created.", mails[0].GetProperty("Body").GetString());
            Assert.Contains("<title>Project 'Bridge' has been created.</title>", mails[0].GetProperty("Body").GetString());
        }

        [Fact]
        public void SendEmailToUsersMailsEachEntry()
        {
            var users = new Dictionary<EmailAddress, UserShort>
            {
                { new EmailAddress { Address = "olive@example.test" }, new UserShort { FirstName = "Olive", LastName = "Owner" } },
                { new EmailAddress { Address = "sam@example.test" }, new UserShort { FirstName = "Sam", LastName = "Shared" } }
            };
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                ProjectCommon.SendEmailToUsers(access, ProjectMessageType.AddParticipant, new Entity.Project { Name = "Bridge" }, users);

            var mails = Messages(EmailQueue).Select(m => m.GetProperty("MailMsg")).ToList();
            // Unlike the participant mails, this order is checked: the mails follow the order in
            // which the dictionary enumerates its entries.
            Assert.Equal(new[] { "olive@example.test", "sam@example.test" }, mails.Select(m => m.GetProperty("ToEmail").GetString()));
            // Each mail greets the user by first and last name.
            Assert.Contains("Dear Sam Shared", mails[1].GetProperty("Body").GetString());
            Assert.Equal("Html", mails[1].GetProperty("BodyType").GetString());
        }

        [Fact]
        public void SendProjectMessageToContacts()
        {
            var contact = Guid.NewGuid();
            // A null participant list is accepted for this message.
            ProjectCommon.SendProjectMessage(new[] { contact }, new ProjectClientRecord(new Entity.Project(), ProjectMessageType.UpdateProject, null));

            var message = Messages(MsgQueue).Single();
            // Contacts are put in ToContactIds, not in ToUserIds.
            Assert.Equal(contact, message.GetProperty("ToContactIds")[0].GetGuid());
            Assert.Equal("UpdateProject", Type(message));
        }
    }
}
