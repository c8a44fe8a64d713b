// Stand-in for the TaskScheduler class library, which wraps the Windows Task Scheduler that does
// not run here. It has only the members that valdelin.ds.ScheduledArchiveTask calls: tasks are
// kept one file each in the folder that TASKSCHEDULER_DIR names (else a folder under the
// temporary folder), and nothing is ever run.
namespace TaskScheduler
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text.Json;
	using System.Text.Json.Serialization;

	public class ScheduledTasks : IDisposable
	{
		public ScheduledTasks()
		{
			m_folder = Environment.GetEnvironmentVariable("TASKSCHEDULER_DIR") ?? Path.Combine(Path.GetTempPath(), "TaskScheduler");
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// The task is kept when it is saved; a name that exists throws ArgumentException.
		/// </summary>
		public Task CreateTask(string i_name)
		{
			if(File.Exists(FileOf(i_name))) throw new ArgumentException("Task " + i_name + " already exists");
			Task t = new Task();
			t.m_file = FileOf(i_name);
			return t;
		}

		/// <summary>
		/// A name that does not exist throws ArgumentException.
		/// </summary>
		public Task OpenTask(string i_name)
		{
			if(!File.Exists(FileOf(i_name))) throw new ArgumentException("Task " + i_name + " does not exist");
			Task t = JsonSerializer.Deserialize<Task>(File.ReadAllText(FileOf(i_name)), Task.s_options);
			t.m_file = FileOf(i_name);
			return t;
		}

		public void DeleteTask(string i_name)
		{
			File.Delete(FileOf(i_name));
		}

		private string FileOf(string i_name)
		{
			return Path.Combine(m_folder, i_name + ".job");
		}

		private string	m_folder;
	}

	public class Task
	{
		public enum TaskStatus { READY, RUNNING }

		public bool					Hidden;
		public string				ApplicationName;
		public string				Parameters;
		public string				Comment;
		public string				Creator;
		public string				WorkingDirectory;
		public string				AccountName;
		public short				IdleWaitDeadlineMinutes;
		public short				IdleWaitMinutes;
		public TimeSpan				MaxRunTime;
		public ProcessPriorityClass	Priority;
		public List<DailyTrigger>	Triggers = new List<DailyTrigger>();

		internal string						m_file;
		internal static JsonSerializerOptions	s_options = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };

		/// <summary>
		/// The password is not kept.
		/// </summary>
		public void SetAccountInformation(string i_accountName, string i_password)
		{
			AccountName = i_accountName;
		}

		/// <summary>
		/// Never: the stand-in runs nothing.
		/// </summary>
		public DateTime MostRecentRunTime
		{
			get { return DateTime.MinValue; }
		}

		/// <summary>
		/// The next time that a trigger fires; never when there is no trigger.
		/// </summary>
		public DateTime NextRunTime
		{
			get
			{
				DateTime next = DateTime.MaxValue;
				foreach(DailyTrigger trigger in Triggers)
				{
					DateTime time = trigger.NextRunTime(DateTime.Now);
					if(time < next) next = time;
				}
				return (next == DateTime.MaxValue) ? DateTime.MinValue : next;
			}
		}

		/// <summary>
		/// Never RUNNING: the stand-in runs nothing.
		/// </summary>
		public TaskStatus Status
		{
			get { return TaskStatus.READY; }
		}

		public void Save()
		{
			File.WriteAllText(m_file, JsonSerializer.Serialize(this, s_options));
		}

		public void Close()
		{
		}

		/// <summary>
		/// Nothing runs, so there is nothing to end.
		/// </summary>
		public void Terminate()
		{
		}
	}

	/// <summary>
	/// Fires at StartHour:StartMinute every DaysInterval days from the day it was made.
	/// </summary>
	public class DailyTrigger
	{
		public DailyTrigger(short i_hour, short i_minute, short i_daysInterval)
		{
			StartHour		= i_hour;
			StartMinute		= i_minute;
			DaysInterval	= i_daysInterval;
			BeginDate		= DateTime.Today;
		}

		[JsonConstructor]
		private DailyTrigger()
		{
		}

		public short	StartHour;
		public short	StartMinute;
		public short	DaysInterval;
		public DateTime	BeginDate;

		internal DateTime NextRunTime(DateTime i_after)
		{
			DateTime next = BeginDate.AddHours(StartHour).AddMinutes(StartMinute);
			while(next <= i_after) next = next.AddDays(DaysInterval);
			return next;
		}
	}
}
