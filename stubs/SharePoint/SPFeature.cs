// Stand-in for SharePoint 2007 (Microsoft.SharePoint): features of a web application, site collection or web,
// list templates and custom actions. Only the members that NorraNo calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint
{
    // A feature as deployed in TEMPLATE/FEATURES/<folder>/Feature.xml (the folder is the SHAREPOINT_FEATURES setting,
    // else TEMPLATE/FEATURES beside the running assemblies): its scope, receiver and element manifests.
    public class SPFeatureDefinition
    {
        private readonly string mFolder;
        private readonly XmlElement mRoot;

        private SPFeatureDefinition(string folder, XmlElement root)
        {
            mFolder = folder;
            mRoot = root;
            Id = new Guid(root.GetAttribute("Id"));
        }

        public Guid Id { get; }
        public string Scope { get { return mRoot.GetAttribute("Scope"); } }

        internal static string FeaturesFolder
        {
            get { return Settings.GetPath("SHAREPOINT_FEATURES") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TEMPLATE", "FEATURES"); }
        }

        internal static SPFeatureDefinition[] All()
        {
            if (!Directory.Exists(FeaturesFolder)) return new SPFeatureDefinition[0];
            return Directory.GetDirectories(FeaturesFolder).Where(it => File.Exists(Path.Combine(it, "Feature.xml"))).Select(it =>
            {
                var doc = new XmlDocument();
                doc.Load(Path.Combine(it, "Feature.xml"));
                return new SPFeatureDefinition(it, doc.DocumentElement);
            }).ToArray();
        }

        internal static SPFeatureDefinition Find(Guid id)
        {
            return All().FirstOrDefault(it => it.Id == id) ?? throw new SPException("Feature '" + id + "' is not installed in this farm, and can not be added to this scope.");
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            var receiverClass = mRoot.GetAttribute("ReceiverClass");
            if (receiverClass == "") return null;
            var type = Type.GetType(receiverClass + ", " + mRoot.GetAttribute("ReceiverAssembly"), true);
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }

        // The elements of the given name in the feature's element manifests.
        internal XmlElement[] Elements(string name)
        {
            return mRoot.GetElementsByTagName("ElementManifest").Cast<XmlElement>().SelectMany(manifest =>
            {
                var doc = new XmlDocument();
                doc.Load(Path.Combine(mFolder, manifest.GetAttribute("Location")));
                return doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(it => it.LocalName == name);
            }).ToArray();
        }

        internal string ReadFile(string relativePath)
        {
            var path = Path.Combine(mFolder, relativePath);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    public class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent) { Definition = definition; Parent = parent; }
        public Guid DefinitionId { get { return Definition.Id; } }
        public SPFeatureDefinition Definition { get; }
        public object Parent { get; }
        public SPPropertyBag Properties { get; } = new SPPropertyBag();
    }

    // Activating a feature as SharePoint does: its list templates and custom actions are registered with its
    // parent (a web application, site collection or web), then its receiver's FeatureActivated is called.
    // Deactivation calls FeatureDeactivating, then removes them.
    public class SPFeatureCollection : IEnumerable
    {
        internal object mParent;
        private readonly List<SPFeature> mFeatures = new List<SPFeature>();

        internal SPFeatureCollection(object parent) { mParent = parent; }

        public SPFeature this[Guid featureId] { get { lock (Store.Sync) return mFeatures.FirstOrDefault(it => it.DefinitionId == featureId); } }

        public SPFeature Add(Guid featureId)
        {
            var definition = SPFeatureDefinition.Find(featureId);
            SPFeature feature;
            lock (Store.Sync)
            {
                if (this[featureId] != null) throw new InvalidOperationException("Feature " + featureId.ToString("B") + " is already activated.");
                feature = new SPFeature(definition, mParent);
                mFeatures.Add(feature);
                var templates = ListTemplates();
                if (templates != null)
                    foreach (var template in definition.Elements("ListTemplate"))
                        templates.Add(new SPListTemplate(template.GetAttribute("Name"), template.GetAttribute("DisplayName"), featureId,
                            int.Parse(template.GetAttribute("Type")), definition.ReadFile(Path.Combine(template.GetAttribute("Name"), "schema.xml"))));
                var actions = CustomActions();
                if (actions != null)
                    foreach (var action in definition.Elements("CustomAction"))
                        actions.Add(new SPUserCustomAction
                        {
                            mFeatureId = featureId,
                            Name = action.GetAttribute("Id"),
                            Title = action.GetAttribute("Title"),
                            Location = action.GetAttribute("Location"),
                            RegistrationType = (SPUserCustomActionRegistrationType)Enum.Parse(typeof(SPUserCustomActionRegistrationType), action.GetAttribute("RegistrationType")),
                            RegistrationId = action.GetAttribute("RegistrationId"),
                            Sequence = int.Parse(action.GetAttribute("Sequence")),
                            Url = action.GetElementsByTagName("UrlAction").Cast<XmlElement>().Select(it => it.GetAttribute("Url")).FirstOrDefault(),
                        });
            }
            var receiver = definition.CreateReceiver();
            if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature, Definition = definition });
            return feature;
        }

        /// <summary>
        /// The force argument is ignored here. If FeatureDeactivating throws, the exception
        /// propagates before the lock block and the feature stays activated. SharePoint, with force
        /// set to true, goes on with the deactivation despite such errors.
        /// </summary>
        public void Remove(Guid featureId, bool force)
        {
            var feature = this[featureId];
            if (feature == null) throw new ArgumentException("Feature " + featureId.ToString("B") + " is not activated at this scope.");
            var receiver = feature.Definition.CreateReceiver();
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = feature, Definition = feature.Definition });
            lock (Store.Sync)
            {
                var templates = ListTemplates();
                if (templates != null) templates.RemoveAll(it => it.FeatureId == featureId);
                var actions = CustomActions();
                if (actions != null) actions.RemoveAll(it => it.mFeatureId == featureId);
                mFeatures.Remove(feature);
            }
        }

        private List<SPListTemplate> ListTemplates()
        {
            return mParent is SPSite ? ((SPSite)mParent).mData.ListTemplates : mParent is SPWeb ? ((SPWeb)mParent).mListTemplates : null;
        }

        private List<SPUserCustomAction> CustomActions()
        {
            return mParent is SPSite ? ((SPSite)mParent).mData.CustomActions : mParent is SPWeb ? ((SPWeb)mParent).mCustomActions : null;
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return mFeatures.ToArray().GetEnumerator(); }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; internal set; }
        public SPFeatureDefinition Definition { get; internal set; }
    }

    /// <summary>
    /// The four callbacks are virtual with empty bodies here, while in SharePoint 2007 they are
    /// abstract, so a receiver there must override all four. In this stub, Add calls only
    /// FeatureActivated and Remove calls only FeatureDeactivating.
    /// </summary>
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPListTemplate
    {
        internal SPListTemplate(string internalName, string name, Guid featureId, int type, string schemaXml)
        {
            InternalName = internalName; Name = name; FeatureId = featureId; Type = type; SchemaXml = schemaXml;
        }
        public string InternalName { get; }
        public string Name { get; }
        public Guid FeatureId { get; }
        internal int Type { get; }
        internal string SchemaXml { get; }
    }

    public class SPListTemplateCollection : IEnumerable
    {
        private readonly SPListTemplate[] mTemplates;
        internal SPListTemplateCollection(SPListTemplate[] templates) { mTemplates = templates; }
        public IEnumerator GetEnumerator() { return mTemplates.GetEnumerator(); }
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
        /// <summary>
        /// FullMask sets every bit in this stub. In SharePoint it is 0x7FFFFFFFFFFFFFFF, which
        /// leaves the top bit clear, so masks compared with or built from FullMask can differ by
        /// that bit.
        /// </summary>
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
        internal Guid mFeatureId;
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
