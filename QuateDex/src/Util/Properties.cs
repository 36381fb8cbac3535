/*
 * A string-keyed settings table built on Hashtable that can fall back to a chain of default
 * tables. Lookups check this table under its SyncRoot lock and then ask the defaults in turn,
 * while writes touch only this table. Load adds one entry per child element of the XML root, and
 * Store writes only this table's own entries under a Properties root.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;

namespace QuateDex.Util {
	/// <summary>
	/// This class implements some of the functionality of the Java
	/// property system.
	/// </summary>
	[CLSCompliant(true)]
	public class Properties : Hashtable {
		protected Properties defaults;

		public Properties() {
			this.defaults = null;
		}

		public Properties(Properties defaults) {
			this.defaults = defaults;
		}

		private bool FindPropertyRecursive (string key, out string value) {
			lock (SyncRoot) {
				if (this.ContainsKey(key)) {
					// Entries are cast to string, so a non-string value stored through the base
					// Hashtable API throws InvalidCastException here.
					value = (string)base[key];
					return true;
				}
			}
			if (defaults != null) {
				return defaults.FindPropertyRecursive(key, out value);
			}
			value = null;
			return false;
		}

		public string GetProperty(string key) {
			string res;
			if (FindPropertyRecursive(key, out res)) {
				return res;
			}
			return null;
		}

		public string GetProperty(string key, string defaultValue) {
			string res;
			if (FindPropertyRecursive(key, out res)) {
				return res;
			}
			return defaultValue;
		}

		/// <summary>
		/// Returns the value it replaced, or null when the key was new.
		/// </summary>
		public object SetProperty (string key, string value) {
			object res;
			lock (SyncRoot) {
				if (this.Contains(key)) {
					res = base[key];
				} else {
					res = null;
				}
				base[key] = value;
			}
			return res;
		}

		public string this [string key] {
			get { 
				return this.GetProperty(key);
			}
			set { 
				lock (SyncRoot) {
					base[key] = value;
				}
			}
		}

		private ICollection AllNamesRecursive () {
			ArrayList names = new ArrayList();
			lock (SyncRoot) {
				// Each key is added as a single name, followed by the defaults' names in turn.
				names.AddRange(this.Keys);
			}
			if (defaults != null)
				names.AddRange(defaults.AllNamesRecursive());
			return names;
		}

		public IEnumerator PropertyNames() {
			return AllNamesRecursive().GetEnumerator();
		}

		public void Load(System.IO.Stream inStream) {
			// With no resolver set, external DTDs and entities are not fetched; MoveToContent
			// followed by Read moves to the first node inside the root element.
			XmlReader reader = new XmlTextReader(inStream) { XmlResolver = null };
			reader.MoveToContent();
			reader.Read();
			while (!reader.EOF) {
				if (reader.NodeType == XmlNodeType.Element) { 
					string name = reader.Name;
					// ReadElementString consumes the whole element and moves past it, so only
					// non-element nodes need the explicit Read; a child that contains nested
					// elements throws XmlException.
					string value = reader.ReadElementString();
					this.SetProperty(name, value);
				} else if (!reader.Read()) {
					break;
				}
			}
			reader.Close();
		}

		public void Store(System.IO.Stream outStream, String header) {
			XmlTextWriter writer = new XmlTextWriter(outStream, System.Text.Encoding.Unicode);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartDocument();
			writer.WriteComment(header);
			writer.WriteStartElement("Properties");
			foreach (DictionaryEntry entry in this) {
				writer.WriteStartElement((string)entry.Key);
				writer.WriteString((string)entry.Value);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.Flush();
			writer.Close();
		}
	}
}
