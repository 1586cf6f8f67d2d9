using System;
using System.ComponentModel;
using System.Linq;

namespace CanCommunication
{
	/// <summary>A binding list a DataGridView can sort by clicking a column header.</summary>
	[Serializable]
	public class SortableBindingList<T> : BindingList<T>
	{
		[NonSerialized] private PropertyDescriptor sortProperty;
		private ListSortDirection sortDirection;
		private bool isSorted;

		protected override bool SupportsSortingCore => true;
		protected override bool IsSortedCore => isSorted;
		protected override PropertyDescriptor SortPropertyCore => sortProperty;
		protected override ListSortDirection SortDirectionCore => sortDirection;

		protected override void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
		{
			var sorted = (direction == ListSortDirection.Ascending ? this.OrderBy(i => property.GetValue(i)) : this.OrderByDescending(i => property.GetValue(i))).ToList();
			bool raise = RaiseListChangedEvents;
			RaiseListChangedEvents = false;
			for (int i = 0; i < sorted.Count; i++) Items[i] = sorted[i];
			RaiseListChangedEvents = raise;
			sortProperty = property; sortDirection = direction; isSorted = true;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		protected override void RemoveSortCore() { isSorted = false; sortProperty = null; }
	}
}
