using System;
using System.ComponentModel;
using System.Linq;

namespace CanCommunication
{
	/// <summary>One named CAN counter shown in the statistics grid.</summary>
	[Serializable]
	public class CanBusStatistic
	{
		public string Name { get; set; }
		public long Value { get; set; }
	}

	/// <summary>The CAN counters (messages, errors, totals and rates) a session updates.</summary>
	[Serializable]
	public class CanBusStatistics : BindingList<CanBusStatistic>
	{
		public void SetStatistic(string name, long value)
		{
			var statistic = this.FirstOrDefault(s => s.Name == name);
			if (statistic == null) { Add(new CanBusStatistic { Name = name, Value = value }); return; }
			if (statistic.Value == value) return;
			statistic.Value = value;
			ResetItem(IndexOf(statistic));
		}

		public int GetStatisticAsInt(string name) => (int)(this.FirstOrDefault(s => s.Name == name)?.Value ?? 0);

		public void ResetStatistics() { foreach (var statistic in this.ToList()) SetStatistic(statistic.Name, 0); }
	}
}
