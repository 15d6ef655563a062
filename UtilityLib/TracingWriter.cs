/*
 * Captures text written through TextWriter as a list of display lines, capped at MaxLine, with
 * change notifications for binding. Write and WriteLine split their input on '\n' and append the
 * first piece to the last stored line unless the previous call was WriteLine; _newLine carries
 * that state between calls. After each write the oldest lines are dropped to stay within MaxLine.
 * Messages hands out a copy taken under the same lock the writers use.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace UtilityLib
{
    /// <summary>
    /// Text writer that keeps its output as a list of lines for display. Every access to _messages
    /// is made under the _messagesLock lock.
    /// </summary>
    public class TracingWriter : TextWriter, INotifyPropertyChanged
    {
        #region Attributes

        /// <summary>
        /// True only right after WriteLine, so the next call starts a new line instead of extending
        /// the last one.
        /// </summary>
        private bool _newLine;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Attributes

        #region Parameter
        private List<string> _messages = new List<string>();
        public List<string> Messages
        {
            get 
            {
                lock (_messagesLock)
                {
                    // A copy is returned so callers can iterate without holding the lock while
                    // writes continue.
                    return _messages.ToList();  
                }
            }
        }

        private Visibility _visibility = Visibility.Hidden;
        public Visibility Visibility
        {
            get
            {
                return _visibility;
            }
            set
            {
                if (_visibility != value)
                {
                    _visibility = value;
                    OnPropertyChanged("Visibility");
                }
            }
        }

        
        private int _maxLine = 2000;
        public int MaxLine
        {
            get { return _maxLine; }
            set
            {
                // Any negative value is stored as -1, which disables trimming because the writers
                // check MaxLine >= 0; for example, -5 becomes -1.
                if (value < 0)
                {
                    value = -1;
                }

                if (_maxLine != value)
                {
                    _maxLine = value;
                    OnPropertyChanged("MaxLine");
                }
            }
        }

        #endregion Parameter

        #region Methods


        #region Base Overrides

        public override void Write(string value)
        {
            lock (_messagesLock)
            {
                var lines = (value ?? "").Split('\n');
                int count = 0;

                // Example: after WriteLine("x"), Write("ab\ncd") adds "ab" and "cd"; a following
                // Write("e") turns "cd" into "cde". A trailing '\n' leaves an empty last line for
                // the next call to extend.
                if (!_newLine && _messages.Count > 0) 
                {
                    _messages[_messages.Count - 1] += lines[0];
                    count = 1;
                }

                _messages.AddRange(lines.Skip(count).Take(lines.Count() - count));
                // Handlers run while the lock is held and before trimming.
                OnPropertyChanged("Messages");
                _newLine = false;

                if (MaxLine >= 0 && MaxLine < _messages.Count)
                {
                    // Example: MaxLine 2000 with 2003 lines removes the first 3; MaxLine 0 clears
                    // the list.
                    _messages.RemoveRange(0, _messages.Count - MaxLine);
                }
            }
        }

        public override void WriteLine(string value)
        {
            lock (_messagesLock)
            {
                var lines = (value ?? "").Split('\n');
                int count = 0;

                if (!_newLine && _messages.Count > 0)
                {
                    _messages[_messages.Count - 1] += lines[0];
                    count = 1;
                }

                _messages.AddRange(lines.Skip(count).Take(lines.Count() - count));
                OnPropertyChanged("Messages");
                // The only difference from Write: the next call starts a fresh line.
                _newLine = true;

                if (MaxLine >= 0 && MaxLine < _messages.Count)
                {
                    _messages.RemoveRange(0, _messages.Count - MaxLine);
                }
            }
        }

        public override Encoding Encoding
        {
            // Text is stored as .NET strings, so this reported encoding is never used for
            // conversion here.
            get { return Encoding.ASCII; }
        }

        #endregion Base Overrides

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Member Functions

        #region Member Variables

        
        readonly object _messagesLock = new object();

        #endregion Member Variables

    }
}
