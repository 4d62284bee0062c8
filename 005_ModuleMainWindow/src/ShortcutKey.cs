/*
 * Plain holder that pairs a keyboard Key with the ICommand it should trigger.
 */
using System.Windows.Input;

namespace ModuleMainWindow
{
    public class ShortcutKey
    {
        /// <summary>
        /// Leaves Key at Key.None and Command null until set.
        /// </summary>
        public ShortcutKey()
        {
        }

        public ShortcutKey(Key key)
        {
            Key = key;
        }

        public Key Key { get; set; }

        public ICommand Command { get; set; }
    }
}
