// Stand-in for the host's plug-in SDK: the host's dialogs (message, keyboard, name, list and the
// setup page's answers). Without a queued answer each is a real window for a person.
using System.Collections.Generic;
using System.Windows.Forms;
using centrafuse.Plugins.CFControls;

namespace centrafuse.Plugins
{
    public static class HostDialog
    {
        private class Answer
        {
            public DialogResult Result;
            public string Value;
            public int[] Buttons;
        }

        private static readonly Queue<Answer> Answers = new Queue<Answer>();

        /// <summary>
        /// Tests only: the next dialog gives this result and value (the typed text, or the chosen
        /// item's value) without a window; a setup page first presses the given buttons.
        /// </summary>
        public static void Queue(DialogResult result, string value, params int[] buttons)
        {
            Answers.Enqueue(new Answer { Result = result, Value = value, Buttons = buttons });
        }

        internal static int[] NextSetupButtons(out DialogResult result)
        {
            result = DialogResult.None;
            if (Answers.Count == 0) return null;
            var answer = Answers.Dequeue();
            result = answer.Result;
            return answer.Buttons;
        }

        internal static DialogResult Show(CF_Dialogs dialog, string title, string text, CFListViewItem[] items, out string value, out string resultText)
        {
            if (Answers.Count > 0)
            {
                var answer = Answers.Dequeue();
                value = answer.Value;
                resultText = answer.Value;
                if (items != null)
                    foreach (var item in items)
                        if (item.Value == answer.Value) resultText = item.Text;
                return answer.Result;
            }

            var form = new Form { Text = title, Width = 420, Height = 320, StartPosition = FormStartPosition.CenterScreen };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            var input = new TextBox { Text = text ?? "", Dock = DockStyle.Top };
            var list = new ListBox { Dock = DockStyle.Fill };
            if (dialog == CF_Dialogs.ListDialog)
            {
                list.Items.AddRange(items);
                form.Controls.Add(list);
            }
            else if (dialog != CF_Dialogs.OK)
            {
                form.Controls.Add(input);
            }
            form.Controls.Add(new Label { Text = title, Dock = DockStyle.Top });
            if (dialog != CF_Dialogs.OK)
                form.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom });
            form.Controls.Add(ok);
            form.AcceptButton = ok;

            var result = form.ShowDialog();
            var chosen = list.SelectedItem as CFListViewItem;
            value = dialog == CF_Dialogs.ListDialog ? (chosen == null ? null : chosen.Value) : input.Text;
            resultText = dialog == CF_Dialogs.ListDialog ? (chosen == null ? null : chosen.Text) : input.Text;
            form.Dispose();
            return result;
        }
    }
}
