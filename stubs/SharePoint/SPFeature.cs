// Stand-in for SharePoint 2007 (Microsoft.SharePoint): features of a web application, site collection or web,
// list templates and custom actions. Only the members that NorraNo calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPFeatureDefinition
    {
        internal SPFeatureDefinition(Guid id) { Id = id; }
        public Guid Id { get; }
    }

    public class SPFeature
    {
        internal SPFeature(Guid definitionId, object parent) { DefinitionId = definitionId; Parent = parent; Definition = new SPFeatureDefinition(definitionId); }
        public Guid DefinitionId { get; }
        public SPFeatureDefinition Definition { get; }
        public object Parent { get; }
        public SPPropertyBag Properties { get; } = new SPPropertyBag();
    }

    public class SPFeatureCollection : IEnumerable
    {
        internal object mParent;
        private readonly List<SPFeature> mFeatures = new List<SPFeature>();

        internal SPFeatureCollection(object parent) { mParent = parent; }

        public int Count { get { lock (Store.Sync) return mFeatures.Count; } }
        public SPFeature this[Guid featureId] { get { lock (Store.Sync) return mFeatures.FirstOrDefault(it => it.DefinitionId == featureId); } }

        public SPFeature Add(Guid featureId)
        {
            lock (Store.Sync)
            {
                var feature = this[featureId];
                if (feature != null) throw new InvalidOperationException("Feature " + featureId.ToString("B") + " is already activated.");
                feature = new SPFeature(featureId, mParent);
                mFeatures.Add(feature);
                return feature;
            }
        }

        public void Remove(Guid featureId, bool force)
        {
            lock (Store.Sync)
            {
                var feature = this[featureId];
                if (feature == null) throw new ArgumentException("Feature " + featureId.ToString("B") + " is not activated.");
                mFeatures.Remove(feature);
            }
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return mFeatures.ToArray().GetEnumerator(); }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; internal set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPListTemplate
    {
        internal SPListTemplate(string internalName, string name, Guid featureId, string schemaXml)
        {
            InternalName = internalName; Name = name; FeatureId = featureId; SchemaXml = schemaXml;
        }
        public string InternalName { get; }
        public string Name { get; }
        public Guid FeatureId { get; }
        internal string SchemaXml { get; }
    }

    public class SPListTemplateCollection : IEnumerable
    {
        internal readonly List<SPListTemplate> mTemplates = new List<SPListTemplate>();
        public int Count { get { lock (Store.Sync) return mTemplates.Count; } }
        public IEnumerator GetEnumerator() { lock (Store.Sync) return mTemplates.ToArray().GetEnumerator(); }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 1,
        AddListItems = 2,
        EditListItems = 4,
        ManageLists = 2048,
        ManageWeb = 1073741824,
        FullMask = ulong.MaxValue
    }

    public enum SPUserCustomActionRegistrationType
    {
        None,
        List,
        ContentType,
        ProgId,
        FileType
    }

    public class SPUserCustomAction
    {
        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public SPUserCustomActionRegistrationType RegistrationType { get; set; }
        public SPBasePermissions Rights { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
