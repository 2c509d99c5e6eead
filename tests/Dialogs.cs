/*
 * Answers modal dialogs for tests. A Windows Forms timer ticks every 300 ms on the thread that
 * created this object. It keeps ticking while ShowDialog runs its modal message loop, so each tick
 * can look at the active form. If that form is modal and not yet answered, the tick applies the
 * next queued answer to it. Unanswered lets a test check that every expected dialog appeared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ParameterDispatcher.Tests
{
    /// <summary>
    /// Answers, in order, the dialogs that the code under test shows on this thread, as a user at the screen would.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> answers;
        private readonly Timer timer = new Timer();
        private Form answered;

        public Dialogs(params Action<Form>[] answers)
        {
            this.answers = new Queue<Action<Form>>(answers);
            timer.Interval = 300;
            timer.Tick += Answer;
            timer.Start();
        }

        public int Unanswered
        {
            get { return answers.Count; }
        }

        public static Action<Form> Press(string button)
        {
            // The "&" characters are removed because they mark access keys in button text, so
            // "&Yes" matches "Yes". First throws if the dialog has no such button.
            return dialog => dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        public static Action<Form> Type(string password)
        {
            return dialog =>
            {
                // Single throws unless the dialog holds exactly one TextBox directly among its
                // controls.
                dialog.Controls.OfType<TextBox>().Single().Text = password;
                Press("OK")(dialog);
            };
        }

        private void Answer(object sender, EventArgs e)
        {
            Form dialog = Form.ActiveForm;
            // Remembering the last answered form keeps a dialog that is still closing from taking
            // a second answer on a later tick.
            if (dialog == null || !dialog.Modal || dialog == answered || answers.Count == 0) return;
            answered = dialog;
            answers.Dequeue()(dialog);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
