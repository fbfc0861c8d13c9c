/*
 * Orders ListView rows by the text of one sub-item column using String.Compare, negating the
 * result for descending order; the wizard's column-click handler builds one per click.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Paka
{
	class ListViewItemComparer : IComparer
	{
		public int col;
		public bool asc;
		public ListViewItemComparer(int column, bool asc)
		{
			col = column;
			this.asc=asc;
		}
		public int Compare(Object x, Object y)
		{
			int result;
			ListViewItem lvX = (ListViewItem)x, lvY = (ListViewItem)y;
			string t1=lvX.SubItems[col].Text;
			string t2=lvY.SubItems[col].Text;
			result = String.Compare(t1,t2);
			
			if(!asc)
				return -result;
			return result;
		}
	}
}
