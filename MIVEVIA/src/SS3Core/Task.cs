/*
 * Holds the details of one queued job: ID, name, adding user, command line in serialized form,
 * description, progress, paused flag, priority and request time. The short constructor and the
 * copy constructor both chain into the full constructor. Every property can be read and changed
 * freely afterwards. Clone builds a new Task through the copy constructor.
 */
using System;

namespace SS3Core
{
	[Serializable]
	public class Task: ICloneable
	{
		/// <summary>Values for the Task progress</summary>
		public enum ProgressValue
		{
			/// <summary>The Task is queued but has not begun</summary>
			Queued = -1,
			/// <summary>The Task failed to complete</summary>
			Failed = -2,
			/// <summary>The Task completed successfully</summary>
			Success = 101
		}

		private				int			m_id									= 0;
		private				string		m_sTaskName							= null;
		private				string		m_sProcessCommandLine					= null;
		private				string		m_sDescription							= null;
		private				string		m_sUser								= null;
		/// <summary>
		/// New tasks start as Queued. Progress is a plain int, so values other than the
		/// ProgressValue members are accepted too.
		/// </summary>
		private				int			m_nProgress							= (int)ProgressValue.Queued;
		private				bool		m_bPaused								= false;
		private				int			m_nPriority							= 1;
		private				DateTime	m_dateAdded							= DateTime.MinValue;

		/// <summary>Initialization Constructor</summary>
		public Task( int id, string name, string user, string commandLine, string description, int progress, bool isPaused, int priority, DateTime date )
		{
			m_id												= id;
			// A null argument leaves its field null.
			if ( name != null )					m_sTaskName				= (string)name.Clone();
			if ( user != null )					m_sUser				= (string)user.Clone();
			if ( commandLine != null )				m_sProcessCommandLine			= (string)commandLine.Clone();
			if ( description != null )			m_sDescription			= (string)description.Clone();
			m_nProgress										= progress;
			m_bPaused											= isPaused;
			m_nPriority										= priority;
			m_dateAdded										= date;

			// DateTime.MinValue means no date was given, so the time of construction is used. The
			// short constructor always lands here, while the copy constructor keeps the source's
			// date unless that is MinValue.
			if ( m_dateAdded == DateTime.MinValue )
			{
				m_dateAdded = DateTime.Now;
			}
		}

		/// <summary>Initialization Constructor</summary>
		public Task( int id, string name, string user, string commandLine ) : this( id, name, user, commandLine, "", -1, false, 1, DateTime.MinValue )
		{
		}

		/// <summary>Copy Constructor</summary>
		public Task( Task task ) : this( task.ID, task.Name, task.Username, task.CommandLine, task.Description, task.Progress, task.IsPaused, task.Priority, task.DateRequested )
		{
		}

		/// <summary>The Task ID</summary>
		public int ID
		{
			get
			{
				return m_id;
			}
			set
			{
				m_id = value;
			}
		}

		/// <summary>The Task friendly name</summary>
		public string Name
		{
			get
			{
				return m_sTaskName;
			}
			set
			{
				m_sTaskName = value;
			}
		}

		/// <summary>Serialised form of the process to run (Serialized Commandline)</summary>
		public string CommandLine
		{
			get
			{
				return m_sProcessCommandLine;
			}
			set
			{
				m_sProcessCommandLine = value;
			}
		}

		/// <summary>The Task long description</summary>
		public string Description
		{
			get
			{
				return m_sDescription;
			}
			set
			{
				m_sDescription = value;
			}
		}

		/// <summary>The user that added the task</summary>
		public string Username
		{
			get
			{
				return m_sUser;
			}
			set
			{
				m_sUser = value;
			}
		}

		/// <summary>The progress of the task</summary>
		public int Progress
		{
			get
			{
				return m_nProgress;
			}
			set
			{
				m_nProgress = value;
			}
		}

		/// <summary>Whether the task is currently paused</summary>
		public bool IsPaused
		{
			get
			{
				return m_bPaused;
			}
			set
			{
				m_bPaused = value;
			}
		}

		/// <summary>Priority of the Task</summary>
		public int Priority
		{
			get
			{
				return m_nPriority;
			}
			set
			{
				m_nPriority = value;
			}
		}

		/// <summary>When the task was requested</summary>
		public DateTime DateRequested
		{
			get
			{
				return m_dateAdded;
			}
			set
			{
				m_dateAdded = value;
			}
		}

		/// <summary>
		/// Clones the current task to a new copy.
		/// </summary>
		/// <returns>A copy of the task</returns>
		public object Clone()
		{
			// The clone keeps this task's ID and request date.
			return new Task( this );
		}
	}
}
