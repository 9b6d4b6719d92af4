using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the windows that the code under test opens and waits on: a timer on the test's
    /// thread hands each form, once a showing, to the test's answer, and notes what it saw.
    /// </summary>
    internal sealed class Modal : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly HashSet<Form> showing = new HashSet<Form>();

        public Modal(Action<Form> answer)
        {
            timer.Tick += (s, e) =>
            {
                showing.RemoveWhere(f => !f.Visible);
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && showing.Add(f)).ToArray())
                {
                    Seen.Add(Name(form));
                    form.BeginInvoke((Action)(() => answer(form)));
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        /// <summary>
        /// A message box's text, a file or print dialog's title, else the form's type.
        /// </summary>
        public static string Name(Form form)
        {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null) return (string)text.GetValue(form);
            return form.GetType().Name == "DialogForm" ? form.Text : form.GetType().Name;
        }

        public static void Click(Form form, string button)
        {
            form.Controls.Find(button, true).Concat(form.Controls.OfType<Button>().Where(b => b.Text == button)).OfType<Button>().First().PerformClick();
        }

        /// <summary>
        /// Picks a file of the dialog's folder by name and accepts it.
        /// </summary>
        public static void ChooseFile(Form dialog, string fileName)
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            Click(dialog, dialog.Text == "Open" ? "Open" : "Save");
        }

        public static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
