// Stand-in for SharePoint 2007 (Microsoft.SharePoint): lists, fields, items, folders, views, content types
// and queries, kept in memory. Items keep their values by field internal name (and so by field id);
// IDs are given in order; Created/Modified/Author/Editor are set on Update. Only the members that NorraNo calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb mWeb;
        internal readonly List<SPList> mLists = new List<SPList>();

        internal SPListCollection(SPWeb web) { mWeb = web; }

        public int Count { get { lock (Store.Sync) return mLists.Count; } }

        public SPList this[string title]
        {
            get
            {
                lock (Store.Sync)
                    return mLists.FirstOrDefault(it => string.Equals(it.Title, title, StringComparison.OrdinalIgnoreCase))
                           ?? throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + mWeb.Url + "'.");
            }
        }

        public SPList this[Guid id] { get { return GetList(id, true); } }

        /// <summary>
        /// fetchMetadata is ignored here and the same in-memory list is returned either way. In
        /// SharePoint, false returns the list without loading its metadata.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata)
        {
            lock (Store.Sync)
                return mLists.FirstOrDefault(it => it.ID == id) ?? throw new SPException("List does not exist.");
        }

        // A list made from the template's schema (fields, views, content types, forms).
        public Guid Add(string title, string description, SPListTemplate template)
        {
            lock (Store.Sync)
            {
                if (mLists.Any(it => string.Equals(it.Title, title, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                var list = new SPList(mWeb, title, template);
                mLists.Add(list);
                return list.ID;
            }
        }

        public void Delete(Guid id)
        {
            lock (Store.Sync) mLists.Remove(GetList(id, false));
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return mLists.ToArray().GetEnumerator(); }
    }

    public class SPList
    {
        // Stored rows: field internal name -> value. Folders are rows too.
        internal readonly List<Dictionary<string, object>> mRows = new List<Dictionary<string, object>>();
        internal int mLastId;
        internal readonly int mTemplateType;
        // The web parts (assembly, type name) that the schema's forms host, by form URL.
        internal readonly Dictionary<string, string[][]> mFormWebParts = new Dictionary<string, string[][]>(StringComparer.OrdinalIgnoreCase);

        internal SPList(SPWeb web, string title, SPListTemplate template) : this(web, title, template, "Lists/" + title) { }

        internal SPList(SPWeb web, string title, SPListTemplate template, string rootFolderUrl)
        {
            ParentWeb = web;
            Title = title;
            mTemplateType = template == null ? 100 : template.Type;
            RootFolderUrl = rootFolderUrl;
            Fields = new SPFieldCollection(this);
            Views = new SPViewCollection(this);
            ContentTypes = new SPContentTypeCollection();
            WorkflowAssociations = new SPWorkflowAssociationCollection(this, null);
            foreach (var field in new[] {
                "<Field Name='ID' Type='Counter' DisplayName='ID' ReadOnly='TRUE' />",
                "<Field Name='Title' Type='Text' DisplayName='Title' Required='TRUE' />",
                "<Field Name='LinkTitle' Type='Computed' DisplayName='Title' ReadOnly='TRUE' />",
                "<Field Name='ContentTypeId' Type='ContentTypeId' DisplayName='Content Type ID' Hidden='TRUE' ReadOnly='TRUE' />",
                "<Field Name='ContentType' Type='Text' DisplayName='Content Type' ReadOnly='TRUE' />",
                "<Field Name='Created' Type='DateTime' DisplayName='Created' ReadOnly='TRUE' />",
                "<Field Name='Modified' Type='DateTime' DisplayName='Modified' ReadOnly='TRUE' />",
                "<Field Name='Author' Type='User' DisplayName='Created By' ReadOnly='TRUE' />",
                "<Field Name='Editor' Type='User' DisplayName='Modified By' ReadOnly='TRUE' />",
                "<Field Name='FileLeafRef' Type='File' DisplayName='Name' Hidden='TRUE' />" })
                Fields.AddFieldAsXml(field);
            if (template != null && !string.IsNullOrEmpty(template.SchemaXml)) ApplySchema(template.SchemaXml);
            if (Views.Count == 0) Views.Add("All Items", new StringCollection { "LinkTitle" }, "", 100, true, true);
        }

        // The plainest form of SharePoint's list schema: Fields/Field, Views/View (Query, ViewFields), ContentTypes/ContentType.
        internal void ApplySchema(string schemaXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(schemaXml);
            foreach (XmlElement field in doc.SelectNodes("//*[local-name()='Fields']/*[local-name()='Field']"))
                if (Fields.Find(field.GetAttribute("Name")) == null) Fields.AddFieldAsXml(field.OuterXml);
            foreach (XmlElement contentType in doc.SelectNodes("//*[local-name()='ContentTypes']/*[local-name()='ContentType']"))
            {
                ContentTypes.Add(new SPContentType(new SPContentTypeId(contentType.GetAttribute("ID")), contentType.GetAttribute("Name"), this));
                ContentTypesEnabled = true;
            }
            foreach (XmlElement form in doc.SelectNodes("//*[local-name()='Forms']/*[local-name()='Form']"))
                mFormWebParts[form.GetAttribute("Url")] = form.SelectNodes(".//*[local-name()='AllUsersWebPart']").Cast<XmlElement>().Select(it =>
                {
                    var webPart = new XmlDocument();
                    webPart.LoadXml(it.InnerText);
                    return new[] { webPart.DocumentElement["Assembly"].InnerText, webPart.DocumentElement["TypeName"].InnerText };
                }).ToArray();
            foreach (XmlElement view in doc.SelectNodes("//*[local-name()='Views']/*[local-name()='View']"))
            {
                var viewFields = new StringCollection();
                foreach (XmlElement fieldRef in view.SelectNodes("*[local-name()='ViewFields']/*[local-name()='FieldRef']"))
                    viewFields.Add(fieldRef.GetAttribute("Name"));
                var query = view.SelectSingleNode("*[local-name()='Query']");
                var rowLimit = view.SelectSingleNode("*[local-name()='RowLimit']");
                Views.Add(view.GetAttribute("DisplayName"), viewFields, query == null ? "" : query.InnerXml.Replace(" xmlns=\"" + doc.DocumentElement.NamespaceURI + "\"", ""),
                    rowLimit == null ? 100u : uint.Parse(rowLimit.InnerText), true, view.GetAttribute("DefaultView") == "TRUE");
            }
        }

        public Guid ID { get; } = Guid.NewGuid();
        public string Title { get; set; }
        internal string RootFolderUrl { get; }
        public SPWeb ParentWeb { get; }
        public SPFieldCollection Fields { get; }
        public SPViewCollection Views { get; }
        public SPContentTypeCollection ContentTypes { get; }
        public bool ContentTypesEnabled { get; set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; }
        public SPView DefaultView { get { return Views.Cast<SPView>().First(it => it.DefaultView); } }
        public string DefaultViewUrl { get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + DefaultView.Url; } }
        public int ItemCount { get { lock (Store.Sync) return mRows.Count; } }

        // Items (no folders), and folders, of the whole list.
        public SPListItemCollection Items { get { return new SPListItemCollection(this, Rows(false, null)); } }
        public SPListItemCollection Folders { get { return new SPListItemCollection(this, Rows(true, null)); } }

        // The items and folders directly in the query's folder (the root folder when it names none), as SharePoint's default scope.
        public SPListItemCollection GetItems(SPQuery query)
        {
            var folderUrl = query.Folder == null ? RootFolderUrl : ParentWeb.WebRelative(query.Folder.ServerRelativeUrl);
            var rows = Rows(null, row => string.Equals(ToFolderUrl(row), folderUrl, StringComparison.OrdinalIgnoreCase));
            return new SPListItemCollection(this, Caml.Apply(this, rows, query.Query));
        }

        /// <summary>
        /// Only the view's Query is used. Its RowLimit and ViewFields are ignored, so every
        /// matching row in the root folder comes back, whereas SharePoint returns at most the
        /// view's row limit.
        /// </summary>
        public SPListItemCollection GetItems(SPView view) { return GetItems(new SPQuery { Query = view.Query }); }

        /// <summary>
        /// Does nothing in this stub, because a changed Title or ContentTypesEnabled takes effect
        /// at once. In SharePoint, list changes are saved only by Update.
        /// </summary>
        public void Update() { }

        internal Dictionary<string, object>[] Rows(bool? folders, Func<Dictionary<string, object>, bool> where)
        {
            lock (Store.Sync)
                return mRows.Where(it => folders == null || folders.Value == (it.ContainsKey(mFolderKey)))
                            .Where(it => where == null || where(it))
                            .Select(it => new Dictionary<string, object>(it)).ToArray();
        }

        internal const string mFolderKey = "FSObjType";
        internal const string mFolderUrlKey = "FileDirRef";

        internal string ToFolderUrl(Dictionary<string, object> row)
        {
            object folderUrl;
            return row.TryGetValue(mFolderUrlKey, out folderUrl) ? (string)folderUrl : RootFolderUrl;
        }

        // Stores the item's values; a new item gets the next ID.
        internal void Save(SPListItem item)
        {
            lock (Store.Sync)
            {
                var now = DateTime.Now;
                var user = ParentWeb.CurrentUser;
                var userValue = user == null ? null : user.ID + ";#" + user.Name;
                var values = item.mValues;
                if (!values.ContainsKey("ID"))
                {
                    values["ID"] = ++mLastId;
                    if (!values.ContainsKey("Created")) values["Created"] = now;
                    values["Author"] = userValue;
                    if (!values.ContainsKey("ContentTypeId") && ContentTypes.Count > 0) values["ContentTypeId"] = ContentTypes[0].Id;
                    mRows.Add(values);
                }
                else
                {
                    var index = mRows.FindIndex(it => (int)it["ID"] == (int)values["ID"]);
                    if (index < 0) throw new SPException("Item does not exist. It may have been deleted by another user.");
                    mRows[index] = values;
                }
                values["Modified"] = now;
                values["Editor"] = userValue;
                item.mValues = new Dictionary<string, object>(values);
            }
        }

        internal void Delete(int id)
        {
            lock (Store.Sync)
            {
                if (mRows.RemoveAll(it => (int)it["ID"] == id) == 0)
                    throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
        }
    }

    public enum SPFileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1,
        Web = 2
    }

    public class SPListItem
    {
        internal Dictionary<string, object> mValues;

        internal SPListItem(SPList list, Dictionary<string, object> values) { ParentList = list; mValues = values; }

        public SPList ParentList { get; }
        public int ID { get { object id; return mValues.TryGetValue("ID", out id) ? (int)id : -1; } }
        public string Title { get { return this["Title"] as string; } }
        public string Name { get { return (this["FileLeafRef"] as string) ?? Title; } }
        public SPFileSystemObjectType FileSystemObjectType { get { return mValues.ContainsKey(SPList.mFolderKey) ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File; } }

        public SPFolder Folder
        {
            get
            {
                return FileSystemObjectType != SPFileSystemObjectType.Folder ? null
                    : ParentList.ParentWeb.EnsureFolder(ParentList.ToFolderUrl(mValues) + "/" + Name);
            }
        }

        public SPContentType ContentType
        {
            get
            {
                var id = mValues.TryGetValue("ContentTypeId", out var value) ? value as SPContentTypeId : null;
                return ParentList.ContentTypes.Cast<SPContentType>().FirstOrDefault(it => it.Id.Equals(id));
            }
        }

        public SPWorkflowCollection Workflows { get { return new SPWorkflowCollection(SPWorkflowManager.Of(this)); } }

        public object this[string fieldName]
        {
            get { return Get(ParentList.Fields[fieldName]); }
            set { Set(ParentList.Fields[fieldName], value); }
        }

        public object this[Guid fieldId]
        {
            get { return Get(ParentList.Fields[fieldId]); }
            set { Set(ParentList.Fields[fieldId], value); }
        }

        private object Get(SPField field)
        {
            object value;
            if (field.InternalName == "LinkTitle") return this["Title"];
            if (field.InternalName == "ContentType") { var contentType = ContentType; return contentType == null ? null : contentType.Name; }
            return mValues.TryGetValue(field.InternalName, out value) ? value : null;
        }

        private void Set(SPField field, object value)
        {
            if (field.InternalName == "ID") throw new ArgumentException("Invalid data has been used to update the list item. The field you are trying to update may be read only.");
            mValues[field.InternalName] = field.Convert(value);
        }

        public void Update() { ParentList.Save(this); }
        public void Delete() { ParentList.Delete(ID); }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList mList;
        private readonly SPListItem[] mItems;

        internal SPListItemCollection(SPList list, Dictionary<string, object>[] rows)
        {
            mList = list;
            mItems = rows.Select(it => new SPListItem(list, it)).ToArray();
        }

        public int Count { get { return mItems.Length; } }
        public SPListItem this[int index] { get { return mItems[index]; } }

        public SPListItem Add() { return new SPListItem(mList, new Dictionary<string, object>()); }

        // Adds a folder under the list's root folder (or under folderUrl): its item is stored at once.
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            var values = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(folderUrl)) values[SPList.mFolderUrlKey] = mList.ParentWeb.WebRelative(folderUrl);
            if (underlyingObjectType == SPFileSystemObjectType.Folder) values[SPList.mFolderKey] = 1;
            values["FileLeafRef"] = leafName;
            values["Title"] = leafName;
            return new SPListItem(mList, values);
        }

        public SPListItem GetItemById(int id)
        {
            return mItems.FirstOrDefault(it => it.ID == id) ?? throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
        }

        public void DeleteItemById(int id) { GetItemById(id).Delete(); }

        public IEnumerator GetEnumerator() { return mItems.GetEnumerator(); }
    }

    public class SPField
    {
        internal SPField(XmlElement schema)
        {
            InternalName = schema.GetAttribute("Name");
            StaticName = schema.HasAttribute("StaticName") ? schema.GetAttribute("StaticName") : InternalName;
            Title = schema.HasAttribute("DisplayName") ? schema.GetAttribute("DisplayName") : InternalName;
            TypeAsString = schema.GetAttribute("Type");
            Id = schema.HasAttribute("ID") ? new Guid(schema.GetAttribute("ID")) : Guid.NewGuid();
            Required = schema.GetAttribute("Required").ToUpper() == "TRUE";
            Hidden = schema.GetAttribute("Hidden").ToUpper() == "TRUE";
            ReadOnlyField = schema.GetAttribute("ReadOnly").ToUpper() == "TRUE";
            SchemaXml = schema.OuterXml;
        }

        public Guid Id { get; }
        public string InternalName { get; }
        public string StaticName { get; }
        public string Title { get; set; }
        public string TypeAsString { get; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnlyField { get; }
        public string SchemaXml { get; }
        /// <summary>
        /// Does nothing in this stub, because Title, Required and Hidden take effect as soon as
        /// they are set. In SharePoint, field changes are saved only by Update.
        /// </summary>
        public void Update() { }

        // The value as SharePoint keeps it for the field's type.
        internal object Convert(object value)
        {
            if (value == null || (value is string && (string)value == "" && TypeAsString != "Text" && TypeAsString != "Note")) return null;
            switch (TypeAsString)
            {
                case "Boolean":
                    if (value is bool) return value;
                    var text = value.ToString().Trim();
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "Number":
                case "Integer":
                case "Currency":
                    return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "DateTime":
                    return value is DateTime ? value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                case "Text":
                case "Note":
                case "URL":
                case "Choice":
                    return value.ToString();
                default:
                    return value;
            }
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly SPList mList;
        private readonly List<SPField> mFields = new List<SPField>();

        internal SPFieldCollection(SPList list) { mList = list; }

        public int Count { get { lock (Store.Sync) return mFields.Count; } }

        public SPField this[string name]
        {
            get { return Find(name) ?? throw new ArgumentException("Value does not fall within the expected range. Field: " + name); }
        }

        public SPField this[Guid id]
        {
            get { lock (Store.Sync) return mFields.FirstOrDefault(it => it.Id == id) ?? throw new ArgumentException("Value does not fall within the expected range."); }
        }

        internal SPField Find(string name)
        {
            lock (Store.Sync)
                return mFields.FirstOrDefault(it => it.InternalName == name) ?? mFields.FirstOrDefault(it => it.Title == name);
        }

        public bool ContainsField(string name) { return Find(name) != null; }

        public string AddFieldAsXml(string schemaXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(schemaXml);
            var field = new SPField(doc.DocumentElement);
            lock (Store.Sync)
            {
                if (mFields.Any(it => it.InternalName == field.InternalName))
                    throw new SPException("A duplicate field name \"" + field.InternalName + "\" was found.");
                mFields.Add(field);
            }
            return field.InternalName;
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return mFields.ToArray().GetEnumerator(); }
    }

    public class SPFieldUrlValue
    {
        public SPFieldUrlValue() { }

        // "url, description" as SharePoint stores a URL field.
        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            var comma = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            Url = comma < 0 ? fieldValue : fieldValue.Substring(0, comma);
            Description = comma < 0 ? fieldValue : fieldValue.Substring(comma + 2);
        }

        public string Url { get; set; }
        public string Description { get; set; }
        public override string ToString() { return Url + ", " + Description; }
    }

    public class SPView
    {
        internal SPView(SPList list, string title, StringCollection viewFields, string query, uint rowLimit, bool paged)
        {
            ParentList = list; Title = title; Query = query; RowLimit = rowLimit; Paged = paged;
            ViewFields = new SPViewFieldCollection(viewFields);
        }

        public Guid ID { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public bool Paged { get; set; }
        public bool DefaultView { get; internal set; }
        public bool Hidden { get; set; }
        public SPList ParentList { get; }
        public SPViewFieldCollection ViewFields { get; }
        public string Url { get { return ParentList.RootFolderUrl + "/" + (DefaultView ? "AllItems" : Title) + ".aspx"; } }
        /// <summary>
        /// Does nothing in this stub, because Title, Query, RowLimit, Paged and Hidden take effect
        /// as soon as they are set. In SharePoint, view changes are saved only by Update.
        /// </summary>
        public void Update() { }
    }

    public class SPViewFieldCollection : IEnumerable
    {
        private readonly StringCollection mNames;
        internal SPViewFieldCollection(StringCollection names) { mNames = names ?? new StringCollection(); }
        public int Count { get { return mNames.Count; } }
        public StringCollection ToStringCollection()
        {
            var copy = new StringCollection();
            foreach (var name in mNames) copy.Add(name);
            return copy;
        }
        internal void Add(string name) { if (!mNames.Contains(name)) mNames.Add(name); }
        public IEnumerator GetEnumerator() { return ((IEnumerable)mNames).GetEnumerator(); }
    }

    public class SPViewCollection : IEnumerable
    {
        private readonly SPList mList;
        private readonly List<SPView> mViews = new List<SPView>();

        internal SPViewCollection(SPList list) { mList = list; }

        public int Count { get { lock (Store.Sync) return mViews.Count; } }

        public SPView this[Guid id]
        {
            get { lock (Store.Sync) return mViews.FirstOrDefault(it => it.ID == id) ?? throw new ArgumentException("Value does not fall within the expected range."); }
        }

        public SPView Add(string title, StringCollection viewFields, string query, uint rowLimit, bool paged, bool makeViewDefault)
        {
            var view = new SPView(mList, title, viewFields, query, rowLimit, paged);
            lock (Store.Sync)
            {
                if (makeViewDefault || mViews.Count == 0)
                {
                    mViews.ForEach(it => it.DefaultView = false);
                    view.DefaultView = true;
                }
                mViews.Add(view);
            }
            return view;
        }

        public void Delete(Guid id)
        {
            lock (Store.Sync)
            {
                var view = this[id];
                if (view.DefaultView) throw new SPException("A default view cannot be deleted.");
                mViews.Remove(view);
            }
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return mViews.ToArray().GetEnumerator(); }
    }

    public class SPQuery
    {
        public SPQuery() { }
        public string Query { get; set; } = "";
        public SPFolder Folder { get; set; }
    }

    public class SPContentTypeId
    {
        private readonly string mId;
        public SPContentTypeId(string id) { mId = id; }
        public override string ToString() { return mId; }
        public override bool Equals(object obj) { var other = obj as SPContentTypeId; return other != null && other.mId == mId; }
        public override int GetHashCode() { return mId.GetHashCode(); }
    }

    public class SPContentType
    {
        internal SPContentType(SPContentTypeId id, string name, SPList list)
        {
            Id = id; Name = name;
            WorkflowAssociations = new SPWorkflowAssociationCollection(list, this);
        }
        public SPContentTypeId Id { get; }
        public string Name { get; set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        private readonly List<SPContentType> mContentTypes = new List<SPContentType>();
        public int Count { get { lock (Store.Sync) return mContentTypes.Count; } }
        public SPContentType this[int index] { get { lock (Store.Sync) return mContentTypes[index]; } }
        internal void Add(SPContentType contentType) { lock (Store.Sync) mContentTypes.Add(contentType); }
        public IEnumerator GetEnumerator() { lock (Store.Sync) return mContentTypes.ToArray().GetEnumerator(); }
    }
}
