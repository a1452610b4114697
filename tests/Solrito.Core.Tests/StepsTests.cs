using Solrito.Core;

namespace Solrito.Core.Tests;

public class StepsTests
{
    static WorkStepState[] States(PendingJob? pending, JobResult? result) => HumanizationStep.Steps(pending, result).Select(s => s.State).ToArray();

    [Fact]
    public void StepsFollowTheJob()
    {
        var waiting = new[] { WorkStepState.Active, WorkStepState.Waiting, WorkStepState.Waiting };
        var running = new[] { WorkStepState.Complete, WorkStepState.Active, WorkStepState.Waiting };
        var done = new[] { WorkStepState.Complete, WorkStepState.Complete, WorkStepState.Complete };
        // No job yet, and a job not yet submitted.
        Assert.Equal(waiting, States(null, null));
        Assert.Equal(waiting, States(new PendingJob(), null));
        // Submitted, and still running on the server.
        Assert.Equal(running, States(new PendingJob { Id = "a" }, null));
        Assert.Equal(running, States(new PendingJob { Id = "a" }, new JobResult { Id = "a", Status = "processing" }));
        // Completed, with the job still pending or already finished.
        Assert.Equal(done, States(new PendingJob { Id = "a" }, new JobResult { Id = "a", Status = "completed" }));
        Assert.Equal(done, States(null, new JobResult { Id = "a", Status = "completed" }));
        // A completed result of another job does not finish this one.
        Assert.Equal(running, States(new PendingJob { Id = "b" }, new JobResult { Id = "a", Status = "completed" }));
        Assert.Equal(["Text received", "Humanizing and checking", "Result ready"], HumanizationStep.Steps(null, null).Select(s => s.Title));
    }
}
