using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Project.RunReturnObject;
using Xunit;

namespace PELDEBEX.ServerCluster.Project.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : Cluster
    {
        [Fact]
        public void UpdateProjectWithUnknownOwnerRollsBackAndTellsTheUpdateFailed()
        {
            var project = NewProject("T-1");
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

            var result = (RunReturnObj)new RemoveParticipant(project, new List<ProjectParticipant>()).run();

            Assert.False(result.Success);
            var failure = Messages(MsgQueue).Single();
            Assert.Equal("RemoveParticipant", Type(failure));
            Assert.Equal(new[] { Owner }, To(failure));
        }

        [Fact]
        public void MoveProjectWithoutGroupsTellsSharedUsers()
        {
            var project = NewProject("T-1");
            Request.MoveProject(project, Participant(project.Id, EntityA), Participant(project.Id, EntityB));

            Assert.Equal(new[] { Owner, SharedUser }, To(Messages(MsgQueue).Single()));
        }
    }
}
