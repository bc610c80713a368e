// Stand-in code shared by the two stand-ins (the host's SDK and the server API): the small list
// dialog that their pickers show. Compiled into each of them.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Stubs
{
    internal class ListDialog : Form
    {
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };

        private ListDialog(string title, string caption, IEnumerable<string> items, IEnumerable<int> default_items, bool multi_select)
        {
            Text = title;
            Width = 400;
            Height = 300;
            StartPosition = FormStartPosition.CenterScreen;
            _list.SelectionMode = multi_select ? SelectionMode.MultiExtended : SelectionMode.One;
            _list.Items.AddRange(items.Cast<object>().ToArray());

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.AddRange(new Control[] { ok, cancel });

            Controls.Add(_list);
            Controls.Add(new Label { Text = caption, Dock = DockStyle.Top });
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ActiveControl = _list;

            var selected = default_items.Where(i => i >= 0 && i < _list.Items.Count).ToList();
            if (!selected.Any() && _list.Items.Count > 0) selected.Add(0);
            foreach (var index in multi_select ? selected : selected.Take(1))
            {
                _list.SetSelected(index, true);
            }
        }

        /// <summary>
        /// Returns the chosen indices, or null when the dialog is cancelled.
        /// </summary>
        internal static List<int> Choose(string title, string caption, IEnumerable<string> items, IEnumerable<int> default_items, bool multi_select = false)
        {
            using (var dialog = new ListDialog(title, caption, items, default_items, multi_select))
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog._list.SelectedIndices.Cast<int>().ToList() : null;
            }
        }
    }
}
