/*
 * Stores objects as XML files, optionally DES-encrypted through CipherManager, and reads them
 * back. Load and Save join a file name to Folder, then hand off to LoadFromPath and SaveToPath,
 * which do the serializer work. Both directions read the shared IsCipherEnabled flag at call time,
 * so a file only loads back while the flag matches the value used when it was saved. Errors inside
 * the load and save bodies are logged to TracingManager at Warning level and not rethrown: loading
 * falls back to a fresh object, and saving returns without writing.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Reflection;
using System.Diagnostics;

namespace UtilityLib
{
    public class SettingManager
    {
        private static string _folder = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private static bool _isCipherEnabled = false;

        public static string Folder
        {
            // Adds a trailing backslash only when it is missing, so "data" and "data\" both give
            // "data\"; an empty value throws IndexOutOfRangeException here.
            get { return _folder + (_folder[_folder.Length - 1] == '\\' ? "" : "\\"); }
            set { _folder = value; }
        }

        public static bool IsCipherEnabled
        {
            get { return _isCipherEnabled; }
            set { _isCipherEnabled = value; }
        }

        public static T Load<T>(string file) where T : new()
        {
            return LoadFromPath<T>(Folder + file);
        }

        public static T Load<T>(string file, Func<T> newAction)
        {
            return LoadFromPath<T>(Folder + file, newAction);
        }

        public static T LoadFromPath<T>(string path) where T : new()
        {
            MemoryStream data = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                byte[] source = null;
                // A missing file, bad XML, or a null from Decrypt (which makes the MemoryStream
                // constructor throw) all land in the catch and yield new T().
                if (IsCipherEnabled == true)
                {
                    source = CipherManager.Decrypt(File.ReadAllBytes(path));
                }
                else
                {
                    source = File.ReadAllBytes(path);
                }
                data = new MemoryStream(source);
                return (T)serializer.Deserialize(data);
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
                return new T();
            }
            finally
            {
                if (data != null)
                {
                    data.Close();
                }
            }
        }

        public static T LoadFromPath<T>(string path, Func<T> newAction)
        {
            MemoryStream data = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                byte[] source = null;
                if (IsCipherEnabled == true)
                {
                    source = CipherManager.Decrypt(File.ReadAllBytes(path));
                }
                else
                {
                    source = File.ReadAllBytes(path);
                }
                data = new MemoryStream(source);
                return (T)serializer.Deserialize(data);
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
                // The factory takes the place of new T() for types without a parameterless
                // constructor; a null factory throws from inside this catch.
                return newAction.Invoke();
            }
            finally
            {
                if (data != null)
                {
                    data.Close();
                }
            }
        }

        public static void Save<T>(string file, T s)
        {
            SaveToPath<T>(Folder + file, s);
        }

        public static void SaveToPath<T>(string path, T s)
        {
            MemoryStream data = new MemoryStream();
            try
            {
                // Creates the target folder first, so the first save into a new Folder succeeds.
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(data, s);
                byte[] target = null;
                if (IsCipherEnabled == true)
                {
                    // A null from Encrypt makes WriteAllBytes throw, which the catch logs, and the
                    // file is not written.
                    target = CipherManager.Encrypt(data.ToArray());
                }
                else
                {
                    target = data.ToArray();
                }
                File.WriteAllBytes(path, target);
                return;
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
                return;
            }
            finally
            {
                data.Close();
            }
        }
    }
}
