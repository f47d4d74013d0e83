// Stand-in for the host's plug-in SDK: its tools, readers, enums and the main form's interface.
using System;
using System.IO;
using System.Xml;

namespace centrafuse.Plugins
{
    /// <summary>The host's main form, handed to plug-ins and their setup pages.</summary>
    public interface ICFMain
    {
    }

    public enum CF_Dialogs { OK, NameDialog, ListDialog, KEYBOARDNUMERIC, KEYBOARDENTER }

    public enum CF_Actions { DISABLENEXTCLICKSOUND }

    public enum CF_CMLTextItems { track, artist, album, playlist, ALL }

    public static class CFTools
    {
        /// <summary>The host's data folder; plug-ins keep theirs under Plugins\name.</summary>
        public static string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CFHost");

        public static void writeError(string message)
        {
            writeError(message, "");
        }

        public static void writeError(string message, string stack)
        {
            Directory.CreateDirectory(AppDataPath);
            writeModuleLog(message + " " + stack, Path.Combine(AppDataPath, "errors.log"));
        }

        public static void writeModuleLog(string message, string file)
        {
            File.AppendAllText(file, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
    }

    /// <summary>An XML settings file; each write goes through to the file.</summary>
    public class ConfigReader
    {
        private readonly string _path;
        private readonly XmlDocument _doc = new XmlDocument();

        public ConfigReader(string path)
        {
            _path = path;
            using (var stream = File.OpenRead(path))
                _doc.Load(stream);
        }

        public string ReadField(string xpath)
        {
            var node = _doc.SelectSingleNode(xpath);
            return node == null ? "" : node.InnerText;
        }

        public bool FieldExists(string xpath)
        {
            return _doc.SelectSingleNode(xpath) != null;
        }

        public void WriteField(string xpath, string value)
        {
            WriteField(xpath, value, false);
        }

        public void WriteField(string xpath, string value, bool create)
        {
            var node = _doc.SelectSingleNode(xpath);
            if (node == null)
            {
                if (!create) return;
                var cut = xpath.LastIndexOf('/');
                node = _doc.SelectSingleNode(xpath.Substring(0, cut)).AppendChild(_doc.CreateElement(xpath.Substring(cut + 1)));
            }
            node.InnerText = value;
            Save();
        }

        public void Save()
        {
            using (var stream = File.Create(_path))
                _doc.Save(stream);
        }
    }

    /// <summary>A plug-in's language file; GetText reads the host's own one.</summary>
    public class LanguageReader : ConfigReader
    {
        private static ConfigReader _host;

        public LanguageReader(string path) : base(path)
        {
        }

        public static string GetText(string xpath)
        {
            if (_host == null)
                _host = new ConfigReader(Path.Combine(Path.GetDirectoryName(typeof(LanguageReader).Assembly.Location), "HostLanguage.xml"));
            return _host.ReadField(xpath);
        }
    }
}
