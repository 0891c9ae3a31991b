/*
 * Immutable pair of property name and sort direction, built either directly or from a
 * SortDescriptorDto. Both constructors refuse a null, empty or whitespace property name with
 * ArgumentNullException.
 */
namespace ERepositoryServer.Persistence
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;

	[DebuggerDisplay("{PropertyName} {Direction}")]
	public class SortDescriptor
	{
		public SortDescriptor(string propertyName, ListSortDirection sortDirection)
		{
			if (String.IsNullOrWhiteSpace(propertyName))
			{
				throw new ArgumentNullException("propertyName");
			}

			PropertyName = propertyName;
			Direction = sortDirection;
		}

		internal SortDescriptor(SortDescriptorDto sort)
		{
			if (sort == null)
			{
				throw new ArgumentNullException("sort");
			}
			else if (String.IsNullOrWhiteSpace(sort.PropertyName))
			{
				throw new ArgumentNullException("sort.PropertyName");
			}

			PropertyName = sort.PropertyName;
			// The DTO value is cast directly, so it must use the ListSortDirection numbering, 0
			// for Ascending and 1 for Descending.
			Direction = (ListSortDirection)sort.Direction;
		}

		public string PropertyName { get; private set; }

		public ListSortDirection Direction { get; private set; }
	}
}
