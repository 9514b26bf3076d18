// Stand-in for SharePoint 2007's CAML query engine: the Where (Eq, Neq, Gt, Geq, Lt, Leq, Contains, BeginsWith,
// IsNull, IsNotNull, And, Or) and OrderBy of a query, applied to a list's stored rows. A query that is not
// well-formed, or that names a field the list lacks, throws as SharePoint does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint
{
    internal static class Caml
    {
        internal static Dictionary<string, object>[] Apply(SPList list, Dictionary<string, object>[] rows, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return rows;
            XmlElement root;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml("<Query>" + query + "</Query>");
                root = doc.DocumentElement;
            }
            catch (XmlException e)
            {
                throw new SPException("Cannot complete this action. The query is not valid CAML: " + e.Message, e);
            }
            var where = root["Where"];
            IEnumerable<Dictionary<string, object>> result = rows;
            if (where != null)
            {
                if (where.FirstChild as XmlElement == null) throw new SPException("Cannot complete this action. Empty Where clause.");
                var predicate = Condition(list, (XmlElement)where.FirstChild);
                result = result.Where(predicate).ToArray();
            }
            var orderBy = root["OrderBy"];
            if (orderBy != null)
            {
                IOrderedEnumerable<Dictionary<string, object>> ordered = null;
                foreach (XmlElement fieldRef in orderBy.ChildNodes.OfType<XmlElement>())
                {
                    var field = Field(list, fieldRef);
                    var ascending = fieldRef.GetAttribute("Ascending").ToUpper() != "FALSE";
                    Func<Dictionary<string, object>, object> key = row => Value(row, field);
                    ordered = ordered == null
                        ? (ascending ? result.OrderBy(key, Comparer.Instance) : result.OrderByDescending(key, Comparer.Instance))
                        : (ascending ? ordered.ThenBy(key, Comparer.Instance) : ordered.ThenByDescending(key, Comparer.Instance));
                }
                if (ordered != null) result = ordered;
            }
            return result.ToArray();
        }

        private static Func<Dictionary<string, object>, bool> Condition(SPList list, XmlElement node)
        {
            var children = node.ChildNodes.OfType<XmlElement>().ToArray();
            switch (node.Name)
            {
                case "And":
                case "Or":
                    if (children.Length != 2) throw new SPException("Cannot complete this action. " + node.Name + " needs two conditions.");
                    var first = Condition(list, children[0]);
                    var second = Condition(list, children[1]);
                    return node.Name == "And" ? (Func<Dictionary<string, object>, bool>)(row => first(row) && second(row)) : row => first(row) || second(row);
            }
            var fieldRef = children.FirstOrDefault(it => it.Name == "FieldRef") ?? throw new SPException("Cannot complete this action. " + node.Name + " has no FieldRef.");
            var field = Field(list, fieldRef);
            if (node.Name == "IsNull") return row => IsNull(Value(row, field));
            if (node.Name == "IsNotNull") return row => !IsNull(Value(row, field));
            var valueNode = children.FirstOrDefault(it => it.Name == "Value") ?? throw new SPException("Cannot complete this action. " + node.Name + " has no Value.");
            var value = Parse(field, valueNode);
            switch (node.Name)
            {
                case "Eq": return row => Comparer.Instance.Compare(Value(row, field), value) == 0;
                case "Neq": return row => Comparer.Instance.Compare(Value(row, field), value) != 0;
                case "Gt": return row => !IsNull(Value(row, field)) && Comparer.Instance.Compare(Value(row, field), value) > 0;
                case "Geq": return row => !IsNull(Value(row, field)) && Comparer.Instance.Compare(Value(row, field), value) >= 0;
                case "Lt": return row => !IsNull(Value(row, field)) && Comparer.Instance.Compare(Value(row, field), value) < 0;
                case "Leq": return row => !IsNull(Value(row, field)) && Comparer.Instance.Compare(Value(row, field), value) <= 0;
                case "Contains": return row => Text(Value(row, field)).IndexOf(Text(value), StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return row => Text(Value(row, field)).StartsWith(Text(value), StringComparison.OrdinalIgnoreCase);
                // Any other element throws in this stub, including conditions that SharePoint 2007
                // does evaluate, such as DateRangesOverlap or Membership.
                default: throw new SPException("Cannot complete this action. Unknown CAML element " + node.Name + ".");
            }
        }

        private static SPField Field(SPList list, XmlElement fieldRef)
        {
            var name = fieldRef.GetAttribute("Name");
            var field = fieldRef.HasAttribute("ID") ? list.Fields.Cast<SPField>().FirstOrDefault(it => it.Id == new Guid(fieldRef.GetAttribute("ID")))
                                                    : list.Fields.Cast<SPField>().FirstOrDefault(it => it.InternalName == name);
            return field ?? throw new SPException("One or more field types are not installed properly. Field: " + name);
        }

        private static object Value(Dictionary<string, object> row, SPField field)
        {
            object value;
            var name = field.InternalName == "LinkTitle" ? "Title" : field.InternalName;
            return row.TryGetValue(name, out value) ? value : null;
        }

        private static object Parse(SPField field, XmlElement valueNode)
        {
            // Today gives the current date and any attribute on it is ignored, so OffsetDays has
            // no effect in this stub, whereas SharePoint shifts the date by that many days.
            if (valueNode["Today"] != null) return DateTime.Today;
            var text = valueNode.InnerText;
            switch (field.TypeAsString)
            {
                case "DateTime":
                    var date = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    return valueNode.GetAttribute("IncludeTimeValue").ToUpper() == "TRUE" ? date.ToLocalTime() : date.Date;
                case "Counter":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return field.Convert(text);
            }
        }

        private static bool IsNull(object value) { return value == null || (value is string && (string)value == ""); }
        private static string Text(object value) { return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture); }

        private class Comparer : IComparer<object>
        {
            internal static readonly Comparer Instance = new Comparer();
            public int Compare(object x, object y)
            {
                if (IsNull(x) || IsNull(y)) return IsNull(x) == IsNull(y) ? 0 : IsNull(x) ? -1 : 1;
                if (x is bool && y is bool || x is DateTime && y is DateTime) return ((IComparable)x).CompareTo(y);
                if (IsNumber(x) && IsNumber(y)) return Convert.ToDouble(x).CompareTo(Convert.ToDouble(y));
                return string.Compare(Text(x), Text(y), StringComparison.OrdinalIgnoreCase);
            }
            private static bool IsNumber(object value) { return value is int || value is double; }
        }
    }
}
