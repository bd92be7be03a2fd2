/*
 * Extends a WinForms ListViewItem with an IP string that is empty by default and kept apart from
 * the item's text.
 */
using System;
using System.Windows.Forms;

namespace BriroNia
{
    public class ListItem : ListViewItem
    {
        private String _ip = String.Empty;
        public String IP
        {
            set { _ip = value; }
            get { return _ip; }
        }

        public ListItem()
        {
            ;
        }

    }
}
