/*
 * Creates, updates, prints, stops and deletes one named scheduled task that runs the archiver
 * executable daily. Four properties hold the settings, which default to the executable beside this
 * assembly, 01:00 and a fixed task name. Callers set these before calling Create, Update, Delete,
 * Display or Terminate, each of which finds the task by TaskName. Create and Update both end in
 * ConfigureTask, which overwrites the task's settings and trigger and saves it. The ScheduledTasks
 * object made in the constructor is shared by every call until Dispose releases it.
 */
namespace valdelin.ds
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Diagnostics;

	using TaskScheduler;

	/// <summary>
	/// Summary description for ScheduledArchiveTask.
	/// </summary>
	internal class ScheduledArchiveTask : IDisposable
	{
		public ScheduledArchiveTask()
		{
			// m_tasks is created first because every public method goes through it.
			m_tasks = new ScheduledTasks();
		
			// The path comes from this assembly's folder, not the working directory: an assembly
			// in folder X gives X\archiver.exe.
			Executable		= Path.Combine(GetAppDir(), m_defaultExecutable);
			ScheduledHour	= 1;
			ScheduledMinute	= 0;
			TaskName		= m_defaultTaskName;
		}

		#region Implementation of IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		private void Dispose(bool disposing)
		{
			// The flag makes a second Dispose a no-op, so m_tasks is disposed at most once.
			if(!m_disposed)
			{
				if(disposing)
				{
					if(m_tasks != null)
					{
						m_tasks.Dispose();
					}
				}
			}
			m_disposed = true;
		}
		#endregion
		
		#region Accessor methods
		public Int16 ScheduledHour
		{
			get
			{
				return m_scheduledHour;
			}
			set
			{
				m_scheduledHour=value;
			}
		}
		public Int16 ScheduledMinute
		{
			get
			{
				return m_scheduledMinute;
			}
			set
			{
				m_scheduledMinute=value;
			}
		}
		public string Executable
		{
			get
			{
				return m_executable;
			}
			set
			{
				m_executable=value;
			}
		}
		public string TaskName
		{
			get
			{
				return m_taskName;
			}
			set
			{
				m_taskName=value;
			}
		}
		#endregion
		
		#region Helper methods
		private string GetAppDir()
		{
			// CodeBase is a URI: LocalPath turns it into a file path before its folder is taken.
			return Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
		}
		#endregion
		#region Public methods
		/// <summary>
		/// When OpenTask throws ArgumentException, the task is created and opened again. Create
		/// uses TaskName rather than i_name, so the retry finds the task only when the two names
		/// match.
		/// </summary>
		private Task Open(string i_name)
		{
			Task	t = null;
			try
			{
				t = m_tasks.OpenTask(i_name);
			}
			catch(ArgumentException)
			{
				Console.WriteLine("Task does not exist. Creating from defaults ...");
				Create();
				t = m_tasks.OpenTask(i_name);
			}
			return t;
		}
		public void Create()
		{
			Task t = null;
			try
			{
				// If the name already exists, CreateTask throws ArgumentException and the existing
				// task is opened instead, so ConfigureTask gives it the current settings.
				t = m_tasks.CreateTask(TaskName);
				Console.WriteLine("Created {0} Task", TaskName);
			}
			catch(ArgumentException)
			{
				Console.WriteLine("Task {0} already exists", TaskName);
				t = m_tasks.OpenTask(TaskName);
			}
			try
			{
				ConfigureTask(ref t);
				Console.WriteLine("Configured {0} Task", TaskName);
			}
			finally
			{
				// Close runs even when ConfigureTask throws, so the task handle is released on
				// every path that opened one.
				t.Close();
			}
		}
		private void ConfigureTask(ref Task i_task)
		{
			if(i_task != null)
			{
				i_task.Hidden				= false;
				i_task.ApplicationName		= Executable;
				// The executable is started with no arguments.
				i_task.Parameters			= string.Empty;
				i_task.Comment				= "Archives Ixlevik test results data in Datastore";
				i_task.Creator				= "Valdelin.DataStore.Archive.exe";
				i_task.WorkingDirectory		= GetAppDir();
				i_task.SetAccountInformation(String.Empty, null);
				i_task.IdleWaitDeadlineMinutes = 20;						// wait 20 minutes for system to become idle
				i_task.IdleWaitMinutes = 5;									// idle time = 5 minutes.
				i_task.MaxRunTime = new System.TimeSpan(4, 0, 0);			// hour(s), min(s), sec(s)
				i_task.Priority = ProcessPriorityClass.High;				// high priority.

				// Old triggers are removed so the task keeps exactly one daily trigger at
				// ScheduledHour:ScheduledMinute; without this, each Create or Update would add
				// another.
				if(i_task.Triggers.Count > 0)
				{
					i_task.Triggers.Clear();
				}

				DailyTrigger	dt = new DailyTrigger(ScheduledHour, ScheduledMinute, 1);

				i_task.Triggers.Add(dt);

				i_task.Save();
			}
		}
		public void Delete()
		{
			m_tasks.DeleteTask(TaskName);
			Console.WriteLine("Deleted {0} Task", TaskName);
		}
		public void Update()
		{
			Task t = null;

			try
			{
				// Unlike Open, this does not create a missing task: the ArgumentException goes
				// back to the caller.
				t = m_tasks.OpenTask(TaskName);

				ConfigureTask(ref t);

				Console.WriteLine("Updated {0} Task", TaskName);
			}
			catch(ArgumentException e)
			{
				throw e;
			}
			finally
			{
				if(t != null)
				{
					t.Close();
				}
			}
		}
		public void Display()
		{
			Task t = null;

			try
			{
				t = m_tasks.OpenTask(TaskName);

				Console.WriteLine(TaskName);
				Console.WriteLine("=============================================");
				Console.WriteLine("AccountName : {0}", t.AccountName);
				Console.WriteLine("ApplicationName : {0}", t.ApplicationName);
				Console.WriteLine("Parameters : {0}", t.Parameters);
				Console.WriteLine("Comment : {0}", t.Comment);
				Console.WriteLine("Creator : {0}", t.Creator);
				Console.WriteLine("MaxRunTime : {0}", t.MaxRunTime);
				Console.WriteLine("MostRecentRunTime : {0}", t.MostRecentRunTime);
				Console.WriteLine("NextRunTime : {0}", t.NextRunTime);
				Console.WriteLine("Priority : {0}", t.Priority);
				Console.WriteLine("Status : {0}", t.Status);
				Console.WriteLine("WorkingDirectory : {0}", t.WorkingDirectory);

			}
			catch(ArgumentException e)
			{
				throw e;
			}
			finally
			{
				if(t != null)
				{
					t.Close();
				}
			}
		}
		public void Terminate()
		{
			Task t = null;

			try
			{
				t = m_tasks.OpenTask(TaskName);

				// A task in any other status is left alone, and nothing is printed.
				if(t.Status == TaskScheduler.Task.TaskStatus.RUNNING)
				{
					Console.WriteLine("Terminating task {0} ...", TaskName);
				
					// Display opens and closes its own handle to the same task while t is still
					// open.
					Display();
					t.Terminate();
					
					Console.WriteLine("Termination request sent to task {0} ...", TaskName);
					Console.WriteLine("It may take a little while before the task actually terminates.");
				}

			}
			catch(ArgumentException e)
			{
				throw e;
			}
			finally
			{
				if(t != null)
				{
					t.Close();
				}
			}
		}

		#endregion
		#region private data members
		/// <summary>
		/// Hour and minute are passed to DailyTrigger as they are, with no range check here.
		/// </summary>
		private Int16					m_scheduledHour;
		private Int16					m_scheduledMinute;
		private string					m_executable;
		private string					m_taskName;
		private ScheduledTasks			m_tasks=null;
		private string					m_defaultTaskName="Archive_Ixlevik_DataStore";
		private string					m_defaultExecutable="archiver.exe";
		private bool					m_disposed=false;
		#endregion
	}
}
