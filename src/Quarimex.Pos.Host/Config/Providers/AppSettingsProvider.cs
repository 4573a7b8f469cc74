/*
 * Reads typed application settings from one NameValueCollection. The base class sends every string
 * read through ConfigHelper.Instance.GetValue and parses the result with the standard .NET
 * parsers. The concrete singleton fills that collection when it is constructed, by merging two
 * configuration sections, and Initialize can swap it out afterwards.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using jalneLio.Common;

namespace Quarimex.Pos.Host.Config.Providers {
	public abstract class AbstractAppSettingsProvider {
		protected NameValueCollection Section;

		public string GetStringValue(string key) {
			return ConfigHelper.Instance.GetValue(key, Section);
		}

		public string GetStringValue(string key, string defaultValue) {
			// The default applies only when the key is absent from the raw collection. A key that
			// is present but holds an unparsable value still reaches the parser and throws.
			return Section[key] == null ? defaultValue : GetStringValue(key);
		}

		public int GetIntValue(string key, int defaultValue) {
			return Section[key] == null ? defaultValue : GetIntValue(key);
		}

		public bool GetBoolValue(string key) {
			return Boolean.Parse(GetStringValue(key));
		}

		public int GetIntValue(string key) {
			return Int32.Parse(GetStringValue(key));
		}

		public int? GetNullableIntValue(string key) {
			int value;

			// Unlike GetIntValue, a value that does not parse as Int32 gives null instead of an
			// exception.
			if (!Int32.TryParse(GetStringValue(key), out value)) {
				return null;
			}

			return value;
		}

		public double GetDoubleValue(string key) {
			return Double.Parse(GetStringValue(key));
		}

		public short GetShortValue(string key) {
			return Int16.Parse(GetStringValue(key));
		}

		public TimeSpan GetTimeSpanValue(string key) {
			return TimeSpan.Parse(GetStringValue(key));
		}

		public float GetFloatValue(string key) {
			return float.Parse(GetStringValue(key));
		}
	}

	public class AppSettingsProvider : AbstractAppSettingsProvider {
		public const string OverridableSectionName = "overridableAppSettings";
		public const string ImmutableAppSettings = "immutableAppSettings";

		public static AbstractAppSettingsProvider Instance { get; } = new AppSettingsProvider();

		/// <summary>
		/// Replaces the whole merged collection, so none of the values read from the config
		/// sections survive this call.
		/// </summary>
		public static void Initialize(NameValueCollection settings) {
			((AppSettingsProvider) Instance).Section = settings;
		}

		/// <summary>
		/// Runs during static initialization of Instance, so a missing section surfaces as a
		/// TypeInitializationException on the first access to the class.
		/// </summary>
		private AppSettingsProvider() {
			Section = new NameValueCollection();
			foreach (var sectionName in new[] { OverridableSectionName, ImmutableAppSettings }) {
				var section = ConfigurationManager.GetSection(sectionName) as NameValueCollection;

				if (section != null && section.HasKeys()) {
					// NameValueCollection.Add appends values, so a key defined in both sections
					// reads back comma-joined, e.g. "5" and "7" become "5,7".
					Section.Add(section);
				} else {
					throw new ConfigurationErrorsException("Config file error: section '" + sectionName + "' is missing or empty");
				}
			}
		}
	}
}
