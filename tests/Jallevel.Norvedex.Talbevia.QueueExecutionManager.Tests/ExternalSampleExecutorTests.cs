/*
 * Runs ExternalSample through a TaskManager. Input "hello" yields output 5 and message "olleh".
 * Empty input ends in Error, and its response is the generic error text with null output instead
 * of the executor's message.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Xunit;
using static Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests.TestHost;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests
{
    public class ExternalSampleExecutorTests
    {
        [Fact]
        public void ExternalSample_PluginComputesResultAndFailsOnEmptyInput()
        {
            TaskManager manager = new(FastSettings());

            (_, string hello) = manager.NewTask("ExternalSample", "hello", 0, true);
            (_, string empty) = manager.NewTask("ExternalSample", "", 0, true);
            // Both tasks were submitted with the holding flag, so they stay available for
            // collection after ending.
            WaitUntil(() => HasEnded(manager, hello) && HasEnded(manager, empty));

            Assert.Equal((5, "olleh"), manager.BringResponseFromEndedTask(hello));
            Assert.Equal(nameof(TaskStates.Error), manager.GetTaskStatusById(empty).State);
            Assert.Equal((null, ErrorResponse), manager.BringResponseFromEndedTask(empty));
        }
    }
}
