using System.Windows.Forms;

namespace Talrelor.ACQUITY
{
    /// <summary>
    /// The editor's message box: the icon follows the kind of message.
    /// </summary>
    public static class AcquityMessageBox
    {
        public enum MessageType
        {
            Question = MessageBoxIcon.Question
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageType type)
        {
            return MessageBox.Show(text, caption, buttons, (MessageBoxIcon)type);
        }
    }
}
