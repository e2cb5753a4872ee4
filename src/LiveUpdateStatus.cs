namespace MelveNix.src
{

	/// <summary>
	/// NOTE: Just use as a sample to understand how these class work
	/// The Update status are inteligent enough to be print out directly.
	/// You do not need to print out the mode. Mode is just for redundancy
	/// </summary>
	/// <param name="progress"></param>
	public class UploadPhaseStatus : ILiveUpdateStatus
	{
		public uint progress { get; }
		public LiveUpdateMode mode => LiveUpdateMode.Upload;
		public UploadPhaseStatus(uint progress)
		{
			this.progress = progress;
		}

		public override string ToString()
		{
			return $"Mode : {mode} -- {progress}%";
		}
	}

	public class UpdatePhaseStatus : ILiveUpdateStatus
	{
		public uint progress { get; }
		public LiveUpdateMode mode => LiveUpdateMode.Update;
		public UpdateComponent Component { get; }
		public UpdatePhaseStatus(uint progress, UpdateComponent component)
		{
			this.progress = progress;
			this.Component = component;
		}

		public override string ToString()
		{
			return $"Mode : {mode} -- {Component} -- {progress}%";
		}

	}
	public class EndPhaseStatus : ILiveUpdateStatus
	{
		public LiveUpdateMode mode => LiveUpdateMode.End;
		public UpdateStatus UpdateStatus { get; }
		public List<(UpdateComponent, ComponentStatusCode)> ComponentStatusList { get; }

		public EndPhaseStatus(UpdateStatus updateStatus, List<(UpdateComponent, ComponentStatusCode)> componentStatusList)
		{
			this.UpdateStatus = updateStatus;
			this.ComponentStatusList = componentStatusList;
		}

		public override string ToString()
		{
			return $"mode : {mode}\n" +
				$"Final Update Status: {UpdateStatus}\n" +
				$"Component Status: \n{string.Join("\n", ComponentStatusList.Select(item => $"{item.Item1} : {item.Item2} "))}";
		}
	}
}
