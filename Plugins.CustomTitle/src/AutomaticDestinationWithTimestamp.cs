/*
 * Pairs an AutomaticDestination with a DateTime in one immutable object; both values are set once
 * in the constructor and only read through the two getters afterwards.
 */
using System;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
	public class AutomaticDestinationWithTimestamp
	{
		private readonly AutomaticDestination m_AutomaticDestination;
		private readonly DateTime m_Timestamp;

		public AutomaticDestination AutomaticDestination
		{
			get { return m_AutomaticDestination; }
		}

		public DateTime Timestamp
		{
			get { return m_Timestamp; }
		}

		public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
		{
			m_AutomaticDestination = automaticDestination;
			m_Timestamp = timestamp;
		}
	}
}
