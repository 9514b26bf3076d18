using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace My {
    public static partial class Shared {
        /// <summary>
        /// Builds a name-to-value map from the parameters of the workflow association and carries
        /// over any old value whose name matches. For example, parameters A (default x) and B
        /// (default y) with old values {B: z, C: w} give {A: x, B: z}, and C is dropped. If
        /// anything throws, the error is logged and whatever ret held at that point is returned.
        /// </summary>
        public static Dictionary<string, ValuesGroup<string, string>> GetWorkflowParamValuesUpdated(SPWeb spWeb, ListsLevel listsLevel, WorkflowAssociationInfo workflowAssociationInfo, string oldWorkflowParamValuesString, Action<string> eventData) {
            var ret = new Dictionary<string, ValuesGroup<string, string>>();
            WorkflowAssociationPropertiesInfo workflowAssociationPropertiesInfo;
            WorkflowAssociationParameterInfo[] workflowAssociationParameterInfos;
            try {
                // A null association, or a lookup that yields no properties, ends the method early
                // with an empty map.
                workflowAssociationPropertiesInfo = (workflowAssociationInfo == null) ? null : GetWorkflowAssociationPropertiesInfo(spWeb, workflowAssociationInfo.mSPWorkflowAssociation);
                if (workflowAssociationPropertiesInfo == null) {
                    return ret;
                }
                workflowAssociationParameterInfos = workflowAssociationPropertiesInfo.mWorkflowAssociationParameterInfos;

                var oldWorkflowParamValues = ConvertStringToWorkflowParamValues(oldWorkflowParamValuesString);
                // Each parameter becomes its name paired with its default value pair. ToDictionary
                // throws on duplicate names, which sends control to the catch block with ret still
                // empty.
                ret = workflowAssociationParameterInfos
                  .Select(it => new ValuesGroup<string, ValuesGroup<string, string>> { mVal1 = it.mName, mVal2 = it.mDefaultValue })
                  .ToDictionary(p => p.mVal1, el => el.mVal2);
                // Only the names found both among the parameters and in the old values are
                // overwritten. The keys are copied with ToArray first because assigning into ret
                // while enumerating its live Keys would invalidate the enumerator.
                Array.ForEach(ret.Keys.Join(oldWorkflowParamValues.Keys, it => it, it => it, (it1, it3) => it1).ToArray(), it => { ret[it] = oldWorkflowParamValues[it]; });

                if (workflowAssociationInfo != null) {
                    if (workflowAssociationInfo.mSPWorkflowAssociation.IsDeclarative) {
                        // Event data is produced and passed to the callback only for declarative
                        // workflows, using the merged values. If this step throws, ret already
                        // holds the merged map and is still returned.
                        eventData(GetWorkflowAssociationPropertiesEventDataXmlFromValues(spWeb, listsLevel, workflowAssociationPropertiesInfo.mWorkflowAssociationParameterInfos, ret));
                    }
                }
            }
            catch (System.Exception ex) {
                LogOSWriteError("GetWorkflowParamValuesUpdated", ex);
            }
            return ret;
        }
    }
}

namespace My {
    /// <summary>
    /// Keeps a control instance across postbacks by putting it in the application cache and storing
    /// only a random key for it in view state.
    /// </summary>
    public class AspStaticVariablesManager<T> where T : System.Web.UI.Control {
        private string mViewStateParameterName;
        public void SetVariables(System.Web.UI.StateBag viewState, T thisControl) {
            // The runtime type's full name serves both as the view state key and as the cache key
            // prefix, so each derived manager type gets its own slot.
            mViewStateParameterName = this.GetType().FullName;

            var guid = Guid.NewGuid();
            // The "N" format gives 32 hex digits with no hyphens, and it is appended to the prefix
            // to form the cache key.
            var guidString = guid.ToString("N");
            viewState[mViewStateParameterName] = guidString;
            // Kept while the page is in use: its postbacks fail past SharePoint's form digest lifetime (30 minutes) anyway.
            System.Web.HttpRuntime.Cache.Insert(mViewStateParameterName + guidString, thisControl, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
        }
        public T GetVariables(System.Web.UI.StateBag viewState) { return GetVariables(GetVariablesGuid(viewState)); }
        public T GetVariables(string variablesGuidString) {
            var guid = Shared.TryParse<Guid>(variablesGuidString);
            // A string that does not parse falls back to Guid.Empty, whose key normally has no
            // cache entry, so the result is null.
            return GetVariables(guid == null ? Guid.Empty : guid.Value);
        }
        public T GetVariables(Guid variablesGuid) {
            // The result is null when the entry has expired, was never stored, or is not a T.
            return System.Web.HttpRuntime.Cache[mViewStateParameterName + variablesGuid.ToString("N")] as T;
        }
        public string GetVariablesGuid(System.Web.UI.StateBag viewState) {
            // Returns null when SetVariables never ran for this view state, instead of reading a
            // missing key.
            if (!viewState.Keys.Cast<object>().Contains(mViewStateParameterName)) {
                return null;
            }
            return Shared.ToString<object>(viewState[mViewStateParameterName]);
        }
    }
}

namespace My {
    /// <summary>
    /// Plain holders of up to five values in public mutable fields, used as lightweight tuples such
    /// as value-and-display pairs.
    /// </summary>
    public class ValuesGroup<T1> {
        public T1 mVal1;
    }

    public class ValuesGroup<T1, T2> {
        public T1 mVal1;
        public T2 mVal2;
    }

    public class ValuesGroup<T1, T2, T3> {
        public T1 mVal1;
        public T2 mVal2;
        public T3 mVal3;
    }

    public class ValuesGroup<T1, T2, T3, T4> {
        public T1 mVal1;
        public T2 mVal2;
        public T3 mVal3;
        public T4 mVal4;
    }

    public class ValuesGroup<T1, T2, T3, T4, T5> {
        public T1 mVal1;
        public T2 mVal2;
        public T3 mVal3;
        public T4 mVal4;
        public T5 mVal5;
    }
}

namespace My {
    public class WorkflowAssociationPropertiesInfo {
        public string mContentTypeId;
        public WorkflowAssociationParameterInfo[] mWorkflowAssociationParameterInfos;
    }

    public class WorkflowAssociationParameterInfo {
        public string mName;
        public string mDisplayName;
        public string mType;
        public string mValueType;
        public ValuesGroup<string, string> mDefaultValue;
        public ValuesGroup<string, string>[] mChoices;
        public int? mSharepointPeopleGroupId;
        public string mSelectionSet;
    }
}

namespace My {
    public class TemplateControl : System.Web.UI.ITemplate {
        public TemplateControl(System.Web.UI.Control[] controls) { mControls = controls; }
        /// <summary>
        /// The same control instances are added on every call, not copies of them.
        /// </summary>
        public void InstantiateIn(System.Web.UI.Control container) {
            Array.ForEach(mControls, it => { container.Controls.Add(it); });
        }
        private System.Web.UI.Control[] mControls;
    }

}

namespace My {
    public class SPWebConfigModificationParam {
        public string Name { get; set; }
        /// <summary>
        /// Every modification filled from this object gets this fixed owner, whatever the other
        /// values are.
        /// </summary>
        public readonly string Owner = "SHAREPOINT\\System";
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModification.SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Copies all six values onto the given SharePoint modification, overwriting what it held.
        /// </summary>
        public void Fill(SPWebConfigModification spWebConfigModification) {
            spWebConfigModification.Name = Name;
            spWebConfigModification.Owner = Owner;
            spWebConfigModification.Path = Path;
            spWebConfigModification.Sequence = Sequence;
            spWebConfigModification.Type = Type;
            spWebConfigModification.Value = Value;
        }
    }
}

namespace My {
    public static class SiteAndWebDispose {
        /// <summary>
        /// One pending-disposal record per managed thread id. The lock protects only this
        /// dictionary, and each record's queues are touched only by the thread whose id it is keyed
        /// under. Entries are never removed, so a later thread that gets a reused id finds the
        /// same, already emptied, record.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, SiteAndWebDisposeThread> mSitesAndWebsInThreads = new System.Collections.Generic.Dictionary<int, SiteAndWebDisposeThread>();
        private static SiteAndWebDisposeThread SiteAndWebDisposeThreadCurrentThread {
            get {
                lock (mSitesAndWebsInThreads) {
                    if (!mSitesAndWebsInThreads.Keys.Contains(System.Threading.Thread.CurrentThread.ManagedThreadId)) {
                        mSitesAndWebsInThreads[System.Threading.Thread.CurrentThread.ManagedThreadId] = new SiteAndWebDisposeThread();
                    }
                    return mSitesAndWebsInThreads[System.Threading.Thread.CurrentThread.ManagedThreadId];
                }
            }
        }
        /// <summary>
        /// Objects are queued for the calling thread only, so Dispose must be called on that same
        /// thread to release them.
        /// </summary>
        internal static void Add(params SPSite[] spSites) { Array.ForEach(spSites, it => { SiteAndWebDisposeThreadCurrentThread.mSPSites.Enqueue(it); }); }
        internal static void Add(params SPWeb[] spWebs) { Array.ForEach(spWebs, it => { SiteAndWebDisposeThreadCurrentThread.mSPWebs.Enqueue(it); }); }
        public static void Dispose() {
            try {
                SiteAndWebDisposeThreadCurrentThread.Dispose();
            }
            catch (System.Exception ex) {
                // Errors are logged together with the thread id, so Dispose never throws to its
                // caller.
                Shared.LogOSWriteError("Dispose in thread '" + System.Threading.Thread.CurrentThread.ManagedThreadId + "'", ex);
            }
        }
    }

    internal class SiteAndWebDisposeThread {
        public Queue<SPSite> mSPSites = new Queue<SPSite>();
        public Queue<SPWeb> mSPWebs = new Queue<SPWeb>();
        public void Dispose() {
            var spSites = new List<SPSite>();
            var spWebs = new List<SPWeb>();
            // Both queues are fully drained before disposal starts, so the objects are no longer
            // queued even if DisposeSiteAndWebs then fails.
            while (mSPSites.Count > 0) {
                spSites.Add(mSPSites.Dequeue());
            }
            while (mSPWebs.Count > 0) {
                spWebs.Add(mSPWebs.Dequeue());
            }
            Shared.DisposeSiteAndWebs(spSites.ToArray(), spWebs.ToArray());
        }
    }
}
