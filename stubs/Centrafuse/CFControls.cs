// Stand-in for the host's plug-in SDK: its list control and list items.
using System;
using System.Windows.Forms;

namespace centrafuse.Plugins.CFControls
{
    public class CFListViewItem
    {
        public string Text;
        public string Value;

        public CFListViewItem(string text, string value)
        {
            Text = text;
            Value = value;
        }

        public CFListViewItem(string text, string value, int image, bool selected) : this(text, value)
        {
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>A list that pages a screen at a time while a paging button is held.</summary>
    public class CFListView : ListBox
    {
        public enum PagingDirection { UP, DOWN }

        /// <summary>Raised on a click on a new item, or on every click when SingleClickAlways.</summary>
        public event EventHandler SingleClick;
        public bool SingleClickAlways;

        private readonly Timer _pagingTimer = new Timer { Interval = 500 };
        private PagingDirection _pagingDirection;
        private int _clickedIndex = -1;

        public CFListView()
        {
            _pagingTimer.Tick += (sender, e) => Page();
        }

        public void startPaging(PagingDirection direction)
        {
            _pagingDirection = direction;
            Page();
            _pagingTimer.Start();
        }

        public void stopPaging()
        {
            _pagingTimer.Stop();
        }

        private void Page()
        {
            if (Items.Count == 0) return;
            var rows = Math.Max(1, ClientSize.Height / ItemHeight);
            var index = Math.Max(SelectedIndex, 0) + (_pagingDirection == PagingDirection.DOWN ? rows : -rows);
            SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, index));
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if ((SingleClickAlways || SelectedIndex != _clickedIndex) && SingleClick != null)
                SingleClick(this, e);
            _clickedIndex = SelectedIndex;
        }
    }
}
