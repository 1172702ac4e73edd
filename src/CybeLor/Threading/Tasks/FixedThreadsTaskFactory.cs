using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.Threading.Tasks;

/// <summary>
/// <see cref="TaskFactory"/> which runs tasks on a fixed number of dedicated threads at most.
/// </summary>
public class FixedThreadsTaskFactory : TaskFactory
{
	// Scheduler of dedicated threads.
	class FixedThreadsTaskScheduler : TaskScheduler
	{
		// Fields.
		readonly bool isBackground;
		readonly int maxConcurrencyLevel;
		readonly Queue<Task> pendingTasks = new();
		readonly Lock syncLock = new();
		int threadCount;

		// Constructor.
		public FixedThreadsTaskScheduler(int maxConcurrencyLevel, bool isBackground)
		{
			this.isBackground = isBackground;
			this.maxConcurrencyLevel = maxConcurrencyLevel;
		}

		// Get scheduled tasks.
		protected override IEnumerable<Task> GetScheduledTasks() =>
			this.syncLock.Lock(() => this.pendingTasks.ToArray());

		// Maximum concurrency level.
		public override int MaximumConcurrencyLevel => this.maxConcurrencyLevel;

		// Execute pending tasks until there is nothing to do.
		void ProcessTasks()
		{
			while (true)
			{
				Task? task = null;
				lock (this.syncLock)
				{
					if (!this.pendingTasks.TryDequeue(out task))
					{
						--this.threadCount;
						return;
					}
				}
				this.TryExecuteTask(task);
			}
		}

		// Queue task and start a thread if there is room.
		protected override void QueueTask(Task task)
		{
			lock (this.syncLock)
			{
				this.pendingTasks.Enqueue(task);
				if (this.threadCount >= this.maxConcurrencyLevel)
					return;
				++this.threadCount;
			}
			new Thread(this.ProcessTasks) { IsBackground = this.isBackground }.Start();
		}

		// Tasks are never executed inline to keep the concurrency level.
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
	}


	/// <summary>
	/// Initialize new <see cref="FixedThreadsTaskFactory"/> instance.
	/// </summary>
	/// <param name="maxConcurrencyLevel">Maximum number of tasks running at the same time.</param>
	/// <param name="isBackground">Whether the threads are background threads or not.</param>
	public FixedThreadsTaskFactory(int maxConcurrencyLevel, bool isBackground) : base(new FixedThreadsTaskScheduler(maxConcurrencyLevel, isBackground))
	{ }
}
