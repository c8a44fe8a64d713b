/*
 * Tests a scheduled archive task object: setup creates it once with a fixed task name, the single
 * test calls its methods in one set order, and teardown disposes it.
 */
using NUnit.Framework;

using valdelin.ds;

namespace valdelin.ds.ut
{
	[TestFixture]
	public class ScheduledArchiveTaskTester
	{
		[TestFixtureSetUp()]
		public void Init() 
		{
			m_task = new valdelin.ds.ScheduledArchiveTask();
			m_task.TaskName = "UnitTest_valdelin.ds.ut.ScheduledArchiveTask";
		}

		[TestFixtureTearDown()]
		public void Dispose()
		{
			if( m_task != null )
			{
				m_task.Dispose();
			}
		}


		[Test()]
		public void AllMethods() 
		{
			m_task.Create();
			m_task.Display();
			m_task.Update();
			m_task.Display();
			m_task.Terminate();
			m_task.Delete();
		}
		
		valdelin.ds.ScheduledArchiveTask m_task;
	}
}
