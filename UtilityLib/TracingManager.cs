/*
 * Writes leveled trace messages to the listeners in the process-wide Trace.Listeners collection,
 * and adds or removes named listeners there for files, streams or writers. Each Write or WriteLine
 * passes its call to Output as a delegate. Output emits it only if Settings is set, its Level is
 * not Off and the message level falls within it, and prefixes the message with time, level,
 * process id and thread id. Until Settings is assigned, every message is dropped. Listener names
 * are the keys for Add and Remove, and each name can be registered once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UtilityLib
{
    public class TracingManager
    {
        static TracingSettings _settings = null;
        static readonly object _outputLock = new object();
        static string _folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\Tracing";

        public static TracingSettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public static string Folder
        {
            get { return _folder + (_folder[_folder.Length - 1] == '\\' ? "" : "\\"); }
            set { _folder = value; }
        }
        public static bool Add(string file, bool append = true)
        {
            // Names are unique: a second Add with the same name returns false and leaves the first
            // listener in place.
            if (Trace.Listeners[file] != null)
            {
                return false;
            }
            try
            {
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }
                // The file name is also the listener name. Append keeps earlier output, Create
                // truncates it, and FileShare.Read lets other processes read the log while it is
                // open. Any failure, such as an unwritable folder, returns false.
                TextWriterTraceListener listener = new TextWriterTraceListener(new FileStream(Folder + @file, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read), file);
                // These options affect TraceEvent and TraceData output; the header for Write and
                // WriteLine comes from Output instead.
                listener.TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.ThreadId;
                Trace.Listeners.Add(listener);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool Add(string name, Stream stream)
        {
            if (Trace.Listeners[name] != null)
            {
                return false;
            }
            try
            {
                TextWriterTraceListener listener = new TextWriterTraceListener(stream, name);
                listener.TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.ThreadId;
                Trace.Listeners.Add(listener);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool Add(string name, TextWriter writer)
        {
            if (Trace.Listeners[name] != null)
            {
                return false;
            }
            try
            {
                TextWriterTraceListener listener = new TextWriterTraceListener(writer, name);
                listener.TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.ThreadId;
                Trace.Listeners.Add(listener);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static void Remove(string key)
        {
            if (Trace.Listeners[key] == null)
            {
                return;
            }
            
            // Flushing before Close writes out buffered text; Close also closes the writer the
            // listener wraps.
            Trace.Listeners[key].Flush();
            Trace.Listeners[key].Close();
            Trace.Listeners.Remove(key);
        }

        public static void Write(TraceLevel level, object value)
        {
            Output(level, () => { Trace.Write(value); });
        }

        public static void Write(TraceLevel level, string message)
        {
            Output(level, () => { Trace.Write(message); });
        }

        public static void Write(TraceLevel level, object value, string category)
        {
            Output(level, () => { Trace.Write(value, category); });
        }

        public static void Write(TraceLevel level, string message, string category)
        {
            Output(level, () => { Trace.Write(message, category); });
        }

        public static void WriteLine(TraceLevel level, object value)
        {
            Output(level, () => { Trace.WriteLine(value); });
        }

        public static void WriteLine(TraceLevel level, string message)
        {
            Output(level, () => { Trace.WriteLine(message); });
        }

        public static void WriteLine(TraceLevel level, object value, string category)
        {
            Output(level, () => { Trace.WriteLine(value, category); });
        }

        public static void WriteLine(TraceLevel level, string message, string category)
        {
            Output(level, () => { Trace.WriteLine(message, category); });
        }

        public static void Flush()
        {
            Trace.Flush();
        }

        static void Output(TraceLevel level, Action action)
        {
            if (Settings == null)
            {
                return;
            }
            if (Settings.Level == TraceLevel.Off)
            {
                return;
            }
            // TraceLevel rises from Off through Error, Warning and Info to Verbose, so with
            // Settings.Level at Warning an Error or Warning message passes and an Info message is
            // dropped.
            if (level <= Settings.Level)
            {
                // The header and its message are written together, so lines of several threads
                // do not interleave.
                lock (_outputLock)
                {
                    // The header is written with Trace.Write, so the message follows on the same
                    // line; a warning entry starts "<timestamp>|WARNING|<process id>|<thread id>]
                    // ".
                    Trace.Write(string.Format("{0}|{1}|{2}|{3}] ", DateTime.Now.ToString("yyyy/MM/dd-HH:mm:ss.ffff"), level.ToString().ToUpper(), Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId));
                    action.Invoke();
                }

                // Flushing here is needed only when Trace itself does not autoflush; it runs
                // outside the lock.
                if (Trace.AutoFlush == false && Settings.AutoFlush == true)
                {
                    Flush();
                }
            }
        }
    }
}
