using System.Windows.Forms;

namespace WtSqlTool
{
    /// <summary>
    /// Summary description for InputBoxResult.
    /// </summary>
    public class InputBoxResult
    {
        /// <summary>
        /// Holds the button that closed the input box and the entered text.
        /// </summary>
        public DialogResult ReturnCode;
        public string Text;

        public InputBoxResult()
        {
        }
    }
}
