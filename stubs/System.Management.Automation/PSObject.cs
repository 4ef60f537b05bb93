// Stand-in for Windows PowerShell's engine (System.Management.Automation): the objects that come
// back from a run, read from the CliXml that the real PowerShell (pwsh) writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly string toString;

        /// <summary>
        /// Properties starts empty in this stub, so an object wrapped here shows none of its base
        /// object's properties, unlike the real PSObject, which adapts them.
        /// </summary>
        public PSObject(object baseObject)
        {
            BaseObject = baseObject;
            toString = baseObject?.ToString();
        }

        internal PSObject(string toString)
        {
            this.toString = toString;
        }

        public object BaseObject { get; internal set; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        /// <summary>
        /// Members is the same list as Properties here, so it holds no methods, while the real
        /// Members also lists methods and other members.
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Members => Properties;

        public override string ToString() => toString ?? string.Empty;
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        public T this[string name] => members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        internal void Add(T member) => members.Add(member);

        public IEnumerator<T> GetEnumerator() => members.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => members.GetEnumerator();
    }

    /// <summary>
    /// Reads PowerShell's CliXml serialization format into PSObjects, lists (as ArrayList) and primitives.
    /// </summary>
    internal class CliXmlReader
    {
        private static readonly Regex Escape = new Regex("_x([0-9A-Fa-f]{4})_");
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        internal static List<object> Read(string xml)
        {
            var reader = new CliXmlReader();
            return XDocument.Parse(xml).Root.Elements().Select(reader.Value).ToList();
        }

        private static string Decode(string text) =>
            Escape.Replace(text, m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());

        private object Value(XElement element)
        {
            string text = element.Value;
            switch (element.Name.LocalName)
            {
                case "Nil": return null;
                case "S": case "XD": case "SBK": case "URI": return Decode(text);
                case "C": return (char)int.Parse(text, CultureInfo.InvariantCulture);
                case "B": return bool.Parse(text);
                case "DT": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "TS": return Xml.XmlConvert.ToTimeSpan(text);
                case "By": return byte.Parse(text, CultureInfo.InvariantCulture);
                case "SB": return sbyte.Parse(text, CultureInfo.InvariantCulture);
                case "U16": return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "I16": return short.Parse(text, CultureInfo.InvariantCulture);
                case "U32": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "I32": return int.Parse(text, CultureInfo.InvariantCulture);
                case "U64": return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "I64": return long.Parse(text, CultureInfo.InvariantCulture);
                case "Sg": return float.Parse(text, CultureInfo.InvariantCulture);
                case "Db": return double.Parse(text, CultureInfo.InvariantCulture);
                case "D": return decimal.Parse(text, CultureInfo.InvariantCulture);
                case "BA": return Convert.FromBase64String(text);
                case "G": return Guid.Parse(text);
                case "Version": return Version.Parse(text);
                case "Ref": return objects[(string)element.Attribute("RefId")];
                case "Obj": return Object(element);
                default: return Decode(text);
            }
        }

        private PSObject Object(XElement element)
        {
            var result = new PSObject((string)element.Element(element.Name.Namespace + "ToString") is string s ? Decode(s) : null);
            objects[(string)element.Attribute("RefId")] = result;
            foreach (var child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "TN":
                    case "TNRef":
                    case "ToString":
                        break;
                    case "Props":
                    case "MS":
                        foreach (var property in child.Elements())
                        {
                            result.Properties.Add(new PSPropertyInfo(Decode((string)property.Attribute("N")), Value(property)));
                        }

                        break;
                    case "LST":
                    case "IE":
                    case "STK":
                    case "QUE":
                        result.BaseObject = new ArrayList(child.Elements().Select(Value).ToList());
                        break;
                    case "DCT":
                        var table = new Hashtable();
                        foreach (var entry in child.Elements())
                        {
                            table[Value(entry.Elements().First())] = Value(entry.Elements().Last());
                        }

                        result.BaseObject = table;
                        break;
                    default:
                        result.BaseObject = Value(child);
                        break;
                }
            }

            return result;
        }
    }
}
