/*
 * Stores string settings in a Hashtable backed by an optional chain of fallback Properties, and
 * saves or loads them as flat XML. Reads look in this table first and then walk the defaults
 * chain, while every write goes to this table only. Load and Store read and write the same layout,
 * a root element with one child element per key.
 */
namespace QuateDex.Util {

using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;

[CLSCompliant(true)]
public class Properties:Hashtable {
    /// <summary>
    /// A fallback table searched when a key is missing here. It is null when there is no fallback.
    /// </summary>
    protected Properties
	defaults;

    public Properties() {
	defaults = null;
    }

    public Properties(Properties defaults) {
	this.defaults = defaults;
    }

    /// <summary>
    /// Holds this table's lock only for its own lookup and releases it before recursing, so it
    /// never holds two locks at once. Stored values must be strings or the cast throws.
    /// </summary>
    private bool FindPropertyRecursive(string key, out string value) {
        lock(SyncRoot) {
		if (ContainsKey(key)) {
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
        if(FindPropertyRecursive(key, out res)) {
            return res;
        }
        return null;
    }

    /// <summary>
    /// If the key exists with a null value, null is returned, not defaultValue.
    /// </summary>
    public string GetProperty(string key, string defaultValue) {
        string res;
        if(FindPropertyRecursive(key, out res)) {
            return res;
        }
        return defaultValue;
    }

    /// <summary>
    /// Returns the previous value from this table alone, ignoring the defaults. Setting "a" to "2"
    /// over "1" returns "1", and setting a new key returns null.
    /// </summary>
    public object SetProperty(string key, string value) {
        object res;
        lock(SyncRoot) {
            if (Contains(key)) {
                res = base[key];
        	} else {
        	    res = null;
        	}
        	base[key] = value;
        }
        return res;
    }

    /// <summary>
    /// Hides the Hashtable indexer for string keys. Reads fall back through the defaults, while
    /// writes touch only this table.
    /// </summary>
    public new string this[string key] {
        get {
            return GetProperty(key);
        }
        set {
            lock(SyncRoot) {
                base[key] = value;
            }
        }
    }

    /// <summary>
    /// Each list entry is a single name: this table's keys, then the names of the defaults.
    /// </summary>
    private ICollection AllNamesRecursive() {
        // Keys seen in both this table and the defaults appear twice. For example, own keys a and
        // b with defaults b and c give a, b, b, c, with each table's part in Hashtable order.
        ArrayList list = new ArrayList();
        lock(SyncRoot) {
            list.AddRange(Keys);
        }
        if (defaults != null) {
            list.AddRange(defaults.AllNamesRecursive());
        }
        return list;
    }

    /// <summary>
    /// Enumerates a copied list, so later changes to any table do not disturb an enumeration
    /// already under way.
    /// </summary>
    public IEnumerator PropertyNames() {
        return AllNamesRecursive().GetEnumerator();
    }


    public void Load(Stream inStream) {
        XmlTextReader reader = new XmlTextReader(inStream);
        // Clearing the resolver stops the reader from fetching external entities or DTDs named in
        // the stream.
        reader.XmlResolver = null;
        reader.MoveToContent();
        // MoveToContent stops on the root element, and this Read steps inside it, so the root is
        // never stored as a key.
        reader.Read();
        while(!reader.EOF) {
        	if(reader.NodeType == XmlNodeType.Element) {
        	    string key = reader.Name;
        	    // ReadElementString takes the text and moves past the end tag, so the loop must
        	    // not Read again. An element with child elements makes it throw.
        	    string value = reader.ReadElementString();
        	    SetProperty(key, value);
        	} else {
        	    if(!reader.Read()) break;
        	}
        }
        reader.Close();
    }
    
    /// <summary>
    /// Writes only this table's entries, not the defaults, encoded as UTF-16. Every key must be a
    /// valid XML name and every value a string.
    /// </summary>
    public void Store(Stream outStream, string header) {
        XmlTextWriter writer = new XmlTextWriter(outStream, Encoding.Unicode);
        writer.Formatting = Formatting.Indented;
        
        writer.WriteStartDocument();
        // XmlTextWriter throws if the header contains "--" or ends with "-".
        writer.WriteComment(header);
        writer.WriteStartElement("Properties");
        
        foreach(DictionaryEntry de in this) {
            writer.WriteStartElement((string)de.Key);
            writer.WriteString((string)de.Value);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.Flush();
        writer.Close();
    }
}

}
