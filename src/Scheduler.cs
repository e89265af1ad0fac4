/*
 * Holds the settings of a scheduled job: frequency type, interval, recurrence factor, subday type
 * and interval, run date and time, operators to notify by mail, net send and pager, and the
 * condition for dropping the job automatically. Every property stores and returns its value as
 * given, with no checks or conversions. Only three fields get explicit defaults, in the
 * constructor.
 */
using System;


namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for Scheduler.
	/// </summary>
	public class Scheduler: IScheduler
	{
		private string m_mailOperator;
		private string m_netOperator;
		private	string m_pageOperator;

		private	AutoDropJobConditions m_dropJobCondition;

		/// <summary>
		/// Date and time are kept in two separate DateTime fields, and nothing in this class
		/// combines them.
		/// </summary>
		private	DateTime	m_runDate;
		private DateTime	m_runTime;
		
		private FreqTypes	m_freqType;
		private int			m_freqInterval;
		private	int			m_freqRecurrenceFactor;
		private int			m_freqSubdayType;
		private int			m_freqSubdayInterval;


		/// <summary>
		/// Starts as a one-time schedule with interval 1 and recurrence factor 0; the subday fields
		/// start at 0, the operators at null and both dates at DateTime.MinValue.
		/// </summary>
		public Scheduler()
		{
			m_freqType             = FreqTypes.Once;
			m_freqInterval         = 1;
			m_freqRecurrenceFactor = 0;
		}

		#region IScheduler implementation
		public FreqTypes FreqType
		{
			get
			{
				return m_freqType;
			}
			set
			{
				m_freqType = value;
			}
		}

		public int FreqInterval
		{
			get
			{
				return m_freqInterval;
			}
			set
			{
				m_freqInterval = value;
			}
		}

		public int FreqRecurrenceFactor
		{
			get
			{
				return m_freqRecurrenceFactor;
			}
			set
			{
				m_freqRecurrenceFactor = value;
			}
		}

		public int FreqSubdayType
		{
			get
			{
				return m_freqSubdayType;
			}
			set
			{
				m_freqSubdayType = value;
			}
		}

		public int FreqSubdayInterval
		{
			get
			{
				return m_freqSubdayInterval;
			}
			set
			{
				m_freqSubdayInterval = value;
			}
		}

		public string MailOperator
		{
			get
			{
				return m_mailOperator;
			}
			set
			{
				m_mailOperator = value;
			}
		}

		public DateTime RunDate
		{
			get
			{
				return m_runDate;
			}
			set
			{
				m_runDate = value;
			}
		}


		public DateTime RunTime
		{
			get
			{
				return m_runTime;
			}
			set
			{
				m_runTime = value;
			}
		}

		public string PageOperator
		{
			get
			{
				return m_pageOperator;
			}
			set
			{
				m_pageOperator = value;
			}
		}

		public string NetOperator
		{
			get
			{
				return m_netOperator;
			}
			set
			{
				m_netOperator = value;
			}
		}

		public AutoDropJobConditions DropJobCondition
		{
			get
			{
				return m_dropJobCondition;
			}
			set
			{
				m_dropJobCondition = value;
			}
		}
		#endregion
	}
}
