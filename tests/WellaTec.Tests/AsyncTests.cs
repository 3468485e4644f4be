using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;
using Xunit;

namespace WellaTec.Tests
{
    public class AsyncTests
    {
        [Fact]
        public async Task QueueKeepsOrderAndHandsItemsToWaiters()
        {
            var queue = new AsyncQueue<int>();
            queue.Enqueue(1);
            queue.Enqueue(2);
            Assert.Equal(1, await queue.DequeueAsync(CancellationToken.None));
            Assert.Equal(2, await queue.DequeueAsync(CancellationToken.None));

            var waiting = queue.DequeueAsync(CancellationToken.None);
            Assert.False(waiting.IsCompleted);
            queue.Enqueue(3);
            Assert.Equal(3, await waiting);
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public async Task CancelledQueueWaiterDoesNotTakeTheNextItem()
        {
            var queue = new AsyncQueue<int>();
            var cancellation = new CancellationTokenSource();
            var waiting = queue.DequeueAsync(cancellation.Token);
            cancellation.Cancel();
            await Assert.ThrowsAnyAsync<TaskCanceledException>(() => waiting);

            queue.Enqueue(4);
            Assert.Equal(4, await queue.DequeueAsync(CancellationToken.None));
        }

        [Fact]
        public async Task ConditionReleasesWaitersWhenTrueAndCancels()
        {
            var condition = new AsyncCondition();
            var waiting = condition.WhenTrue(CancellationToken.None);
            Assert.False(waiting.IsCompleted);
            condition.State = true;
            await waiting;
            Assert.True(condition.WhenTrue(CancellationToken.None).IsCompleted);

            condition.State = false;
            var cancellation = new CancellationTokenSource();
            var cancelled = condition.WhenTrue(cancellation.Token);
            cancellation.Cancel();
            await Assert.ThrowsAnyAsync<TaskCanceledException>(() => cancelled);
        }
    }
}
