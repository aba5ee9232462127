/*
 * Checks the failure and edge cases of the project jobs against the database and queues that the
 * Cluster base provides. Each test builds projects and participants with its helpers, then runs a
 * job either directly with run() or through Request. It then reads the tables back with Column or
 * Participants and the queued messages with Messages. A failed job is expected to leave the stored
 * rows as they were and to queue a message on MsgQueue whose Record carries the exception text,
 * while mail is read from EmailQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Project.RunReturnObject;
using Xunit;

namespace PELDEBEX.ServerCluster.Project.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : Cluster
    {
        /// <summary>
        /// A second project with an existing ticket id must fail, keep one row and queue exactly
        /// one message, to the owner alone, with the duplicate text.
        /// </summary>
        [Fact]
        public void InsertProjectRefusesADuplicateTicketIdAndTellsTheOwner()
        {
            NewProject("T-1");
            var second = new InsertProject(new ProjectLong { Project = new Entity.Project { TicketId = "T-1", OwnerId = Owner }, BusinessEntities = new List<EntityBase>() });

            // run() is called directly so that its RunReturnObj can be checked for Success.
            var result = (RunReturnObj)second.run();

            Assert.False(result.Success);
            Assert.Single(Column<Guid>("SELECT Id FROM Project"));
            var failure = Messages(MsgQueue).Single();
            Assert.Equal(new[] { Owner }, To(failure));
            Assert.Equal("Duplicated Project Ticket Id!", failure.GetProperty("Record").GetProperty("ExceptionMessage").GetString());
        }

        [Fact]
        public void UpdateProjectWithUnknownTicketIdChangesAndSendsNothing()
        {
            var project = NewProject("T-1");
            // The changed ticket id matches no stored project, so the new name must not be stored
            // and no message may be queued.
            project.TicketId = "T-2";
            project.Name = "Tunnel";

            Request.UpdateProject(new ProjectLong { Project = project, BusinessEntities = new List<EntityBase>() });

            Assert.Equal(new[] { "Bridge" }, Column<string>("SELECT Name FROM Project"));
            Assert.Empty(Messages(MsgQueue));
        }

        [Fact]
        public void InsertParticipantTakesTheShareFlagsFromTheStoredProject()
        {
            var project = NewProject("T-1", true);
            // Only the local copy loses ShareParticipants, yet SharedUser still receives the
            // message, so the flags are read from the stored row made with the second argument
            // true.
            project.ShareParticipants = false;

            Request.InsertParticipant(project, new List<ProjectParticipant> { Participant(project.Id, EntityA) });

            Assert.Equal(new[] { Owner, SharedUser }, To(Messages(MsgQueue).Single()));
        }

        [Fact]
        public void MoveParticipantAlreadyInTheDestinationRollsBack()
        {
            var source = NewProject("T-1");
            var destination = NewProject("T-2");
            Request.InsertParticipant(source, new List<ProjectParticipant> { Participant(source.Id, EntityA) });
            // EntityA is already in the destination, so the move below cannot complete.
            Request.InsertParticipant(destination, new List<ProjectParticipant> { Participant(destination.Id, EntityA) });

            Request.MoveParticipant(source, destination, new List<ProjectParticipant> { Participant(source.Id, EntityA) });

            // After the rollback EntityA is still in the source; the failure is the last message
            // because both inserts queued their own messages first.
            Assert.Equal(new[] { EntityA }, Participants(source.Id));
            Assert.Equal("Failed to move Project participants!", Messages(MsgQueue).Last().GetProperty("Record").GetProperty("ExceptionMessage").GetString());
        }

        [Fact]
        public void SendEmailToParticipantsSkipsSilentOrAddresslessOnesAndMailsEachAddressOnce()
        {
            Guid silent = Guid.NewGuid(), addressless = Guid.NewGuid(), sameAddress = Guid.NewGuid();
            // The third column is an address flag: silent's address has 1 but its participant is
            // built with false below, while addressless's row has 0.
            Sql("INSERT INTO EmailAddress VALUES (@p0, 'silent@example.test', 1), (@p1, 'acme@example.test', 1), (@p2, 'old@example.test', 0)", silent, sameAddress, addressless);
            var project = new Entity.Project { Name = "Bridge" };
            var participants = new[] { Participant(project.Id, EntityA), Participant(project.Id, silent, false), Participant(project.Id, addressless), Participant(project.Id, sameAddress) };

            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                ProjectCommon.SendEmailToParticipants(access, participants, ProjectMessageType.RemoveParticipant, project, new List<ProjectParticipant> { Participant(project.Id, EntityB) });

            // Of the four participants only one mail is queued, to the acme address, and its
            // subject names the participant from the removed list, not a recipient.
            var mail = Messages(EmailQueue).Single().GetProperty("MailMsg");
            Assert.Equal("acme@example.test", mail.GetProperty("ToEmail").GetString());
            Assert.Equal("Participant 'Bolt' has been removed from project 'Bridge'.", mail.GetProperty("Subject").GetString());
        }

        [Fact]
        public void UpdateProjectWithUnknownOwnerRollsBackAndTellsTheUpdateFailed()
        {
            var project = NewProject("T-1");
            // Deleting the owner's User row makes the update fail, so the name stays Bridge, no
            // EventLog row is written, and the last message has type UpdateProject.
            Sql("DELETE FROM User WHERE Id = @p0", Owner);
            project.Name = "Tunnel";

            var result = (RunReturnObj)new UpdateProject(new ProjectLong { Project = project, BusinessEntities = new List<EntityBase>() }).run();

            Assert.False(result.Success);
            Assert.Equal(new[] { "Bridge" }, Column<string>("SELECT Name FROM Project WHERE Id = @p0", project.Id));
            Assert.Empty(Column<string>("SELECT UserName FROM EventLog"));
            var failure = Messages(MsgQueue).Last();
            Assert.Equal("UpdateProject", Type(failure));
            Assert.Equal("Failed to update Project!", failure.GetProperty("Record").GetProperty("ExceptionMessage").GetString());
        }

        [Fact]
        public void RemoveParticipantWithEmptyListFailsAndTellsTheOwner()
        {
            var project = NewProject("T-1");

            // An empty removal list counts as a failure, not as a no-op, and the owner is told.
            var result = (RunReturnObj)new RemoveParticipant(project, new List<ProjectParticipant>()).run();

            Assert.False(result.Success);
            var failure = Messages(MsgQueue).Single();
            Assert.Equal("RemoveParticipant", Type(failure));
            Assert.Equal(new[] { Owner }, To(failure));
        }

        [Fact]
        public void DeleteProjectRefusedByTheDatabaseTellsTheOwner()
        {
            var project = NewProject("T-1");
            // This SQLite trigger aborts every delete on Project, so the database itself refuses
            // the job.
            Sql("CREATE TRIGGER KeepProject BEFORE DELETE ON Project BEGIN SELECT RAISE(ABORT, 'kept'); END");

            var result = (RunReturnObj)new DeleteProject(project.Id, Owner).run();

            Assert.False(result.Success);
            Assert.Single(Column<Guid>("SELECT Id FROM Project"));
            Assert.Equal(new[] { Owner }, To(Messages(MsgQueue).Single()));
        }

        [Fact]
        public void MoveParticipantFromEntityOrProjectOfAnUnknownProjectFails()
        {
            var unknown = Guid.NewGuid();
            // ParentId is a fresh Guid, so the relation points at no stored parent.
            var relation = new EntityRelation { Id = Guid.NewGuid(), ParentId = Guid.NewGuid(), ChildId = EntityA };

            Assert.False(((RunReturnObj)new MoveParticipantFromEntity(unknown, Participant(unknown, EntityA), relation).run()).Success);
            Assert.False(((RunReturnObj)new MoveParticipantFromProject(unknown, Participant(unknown, EntityA), relation).run()).Success);
            // Neither failed move leaves a participant stored under the unknown project id.
            Assert.Empty(Participants(unknown));
        }

        [Fact]
        public void AddRelationMailTellsOfTheRelation()
        {
            var project = new Entity.Project { Name = "Bridge" };
            using (var access = Access.NewAccess("PELDEBEXAdminTools"))
                ProjectCommon.SendEmailToParticipants(access, new[] { Participant(project.Id, EntityA) }, ProjectMessageType.AddRelation, project, null);

            var mail = Messages(EmailQueue).Single().GetProperty("MailMsg");
            Assert.Equal("A relation has been added to project 'Bridge'.", mail.GetProperty("Subject").GetString());
            Assert.Contains("A relation has been added to project Bridge.", mail.GetProperty("Body").GetString());
        }

        [Fact]
        public void MoveProjectWithoutGroupsTellsSharedUsers()
        {
            var project = NewProject("T-1");
            // The move goes between two participants, and one message reaches both the owner and
            // SharedUser.
            Request.MoveProject(project, Participant(project.Id, EntityA), Participant(project.Id, EntityB));

            Assert.Equal(new[] { Owner, SharedUser }, To(Messages(MsgQueue).Single()));
        }
    }
}
