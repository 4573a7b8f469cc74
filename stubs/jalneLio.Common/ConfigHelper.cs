// Stand-in for the maker's jalneLio.Common library (not served by any registry): app settings with run-time overrides.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace jalneLio.Common
{
	public interface IPropertyPlaceholderSource
	{
		// null when the property is not overridden
		string GetProperty(string name);
	}

	public class ConfigHelper
	{
		private IPropertyPlaceholderSource placeholderSource;

		public static ConfigHelper Instance { get; } = new ConfigHelper();

		public void SetPlaceholderSource(IPropertyPlaceholderSource source) => placeholderSource = source;

		public string GetValue(string key, NameValueCollection section) => placeholderSource?.GetProperty(key) ?? section?[key];
	}

	// Reads <configuration><sectionName><add key=".." value=".."/></sectionName></configuration> from
	// "<productName>.config" in the app-data folder, if that file exists; re-reads it when it changes.
	public class AppSettingsFormattedXmlPropertyPlaceholderSource : IPropertyPlaceholderSource
	{
		private readonly string filePath;
		private readonly string sectionName;
		private Dictionary<string, string> values = new Dictionary<string, string>();
		private System.DateTime readTime;

		public AppSettingsFormattedXmlPropertyPlaceholderSource(string appDataPath, string productName, string sectionName)
		{
			filePath = Path.Combine(appDataPath, productName + ".config");
			this.sectionName = sectionName;
		}

		public string GetProperty(string name)
		{
			lock (this)
			{
				var fileTime = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : default;
				if (fileTime != readTime)
				{
					values = fileTime == default ? new Dictionary<string, string>() : Read(filePath, sectionName);
					readTime = fileTime;
				}
				return values.TryGetValue(name, out var value) ? value : null;
			}
		}

		internal static Dictionary<string, string> Read(string path, string section) =>
			XDocument.Load(path).Descendants(section).Elements("add")
				.Where(e => e.Attribute("key") != null)
				.GroupBy(e => (string)e.Attribute("key"))
				.ToDictionary(g => g.Key, g => (string)g.Last().Attribute("value"));
	}
}
