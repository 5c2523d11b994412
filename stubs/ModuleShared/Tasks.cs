// Stand-in for the host panel's SDK (assembly ModuleShared): results and background tasks.
namespace ModuleShared
{
	public class ActionResult
	{
		public bool Status { get; protected set; }
		public string Reason { get; protected set; } = "";

		public static ActionResult Success => new() { Status = true };

		/// <summary>A failed result; the host shows the help text beside the reason.</summary>
		public static ActionResult FailureReason(string reason, string helpText = "", object? data = null) => new() { Reason = reason };
	}

	public enum TaskState
	{
		Running,
		Completed,
		Failed
	}

	/// <summary>
	/// Background work that the host shows until it ends. A started task's Status is true; the work's
	/// outcome is its State and Message once it has ended. The first End is final.
	/// </summary>
	public class RunningTask(string name) : ActionResult
	{
		private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public string Name => name;
		public TaskState State { get; private set; } = TaskState.Running;
		public string Message { get; private set; } = "";
		public string Speed { get; set; } = "";
		public int ProgressPercent { get; set; }
		public bool HideFromUI { get; set; }
		public bool CancelPending { get; set; }
		public Task Ended => ended.Task;

		/// <summary>Runs the work in the background and returns this task; it ends Completed if the work does not end it.</summary>
		public RunningTask RunAsync(Func<RunningTask, Task> work)
		{
			Status = true;
			_ = Task.Run(async () =>
			{
				try { await work(this); }
				catch (Exception e) { End(TaskState.Failed, e.Message); }
				End(TaskState.Completed);
			});
			return this;
		}

		public void End(TaskState state, string message = "")
		{
			lock (ended)
			{
				if (ended.Task.IsCompleted) return;
				State = state;
				Message = message;
			}
			ended.SetResult();
		}

		public static new RunningTask FailureReason(string reason, string helpText = "", object? data = null)
		{
			var task = new RunningTask(reason) { Reason = reason };
			task.End(TaskState.Failed, reason);
			return task;
		}
	}

	public interface IRunningTasksManager
	{
		RunningTask CreateTask(string title);
		RunningTask CreateTask(string identifier, string name, bool showProgressInUI, bool allowCancel, bool individualized = false);
	}
}
