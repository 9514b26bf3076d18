/*
 * Drives a SharePoint list form for creating, editing or viewing a scheduled task that starts a
 * workflow. The user picks a web, a workflow association, an optional list with its view and item
 * selection, event data, a periodicity with trigger times and a user to run as; saving writes
 * these as fields of an item in the tasks list. Form state sits in Int_ fields reached through
 * mStaticVariables.GetVariables(ViewState), which is set up on the first load. The selection
 * properties form a cascade in which each setter clears the next combo and reassigns the next
 * property to itself. Page_Load resolves the dialog mode, primes that cascade and loads stored
 * values, and btnSave_Click validates, stores the item and redirects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace NorraNo.ControlTemplates.NorraNo
{
    public partial class UserControlNewItem : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        #region Static Vars
        /// <summary>
        /// Static, so there is one manager shared by every instance of the control. Each property
        /// below passes this control's ViewState to GetVariables and reads or writes the Int_
        /// fields on the object it returns, which Page_Load registers through SetVariables on the
        /// first request.
        /// </summary>
        public static My.AspStaticVariablesManager<UserControlNewItem> mStaticVariables = new My.AspStaticVariablesManager<UserControlNewItem>();
        #endregion

        /// <summary>
        /// Backing fields such as this one are read on the object returned by GetVariables, not on
        /// the current instance, so they are only meaningful after SetVariables has run.
        /// </summary>
        private UserControlNewItem Int_Current;
        private My.ListDialogType Int_ListDialogType;
        private string Int_TaskNameOpened;
        private System.Web.UI.WebControls.CheckBox[] Int_ControlsDaysOfWeek;
        private System.Nullable<int> Int_SelectedListItemId;
        private My.WorkflowAssociationPropertiesInfo Int_WorkflowAssociationPropertiesInfo;

        public UserControlNewItem Current
        {
            get { return mStaticVariables.GetVariables(this.ViewState).Int_Current; }
            private set { mStaticVariables.GetVariables(this.ViewState).Int_Current = (value); }
        }

        My.ListDialogType mListDialogType
        {
            get { return mStaticVariables.GetVariables(this.ViewState).Int_ListDialogType; }
            set
            {
                mStaticVariables.GetVariables(this.ViewState).Int_ListDialogType = (value);
                // The edit rows show for New, Edit and Error and the display rows show for Disp.
                // TblRowEventDataVisible reads this flag, so the mode must be set before the list
                // cascade runs, as Page_Load does.
                this.EditControlsVisible = value == My.ListDialogType.New 
                                           || value == My.ListDialogType.Edit 
                                           || value == My.ListDialogType.Error;
                // Disp and Error hide Save and disable every parameter row except the button row.
                // New and Edit show Save, enable the table and enable those rows again.
                switch (value)
                {
                    case My.ListDialogType.Disp:
                        this.btnSave.Visible = false;
                        this.btnCancel.Text = "Close";
                        this.SetParamsCellsEnabledState(false);
                        break;
                    case My.ListDialogType.New:
                    case My.ListDialogType.Edit:
                        this.btnSave.Visible = this.tblMain.Enabled = true;
                        this.btnCancel.Text = "Cancel";
                        this.SetParamsCellsEnabledState(true);
                        break;
                    case My.ListDialogType.Error:
                        this.btnSave.Visible = false;
                        this.btnCancel.Text = "Close";
                        this.SetParamsCellsEnabledState(false);
                        break;
                }
            }
        }

        string mTaskNameOpened
        {
            get { return mStaticVariables.GetVariables(this.ViewState).Int_TaskNameOpened; }
            set { mStaticVariables.GetVariables(this.ViewState).Int_TaskNameOpened = (value); }
        }

        System.Collections.Generic.Dictionary<System.Guid, My.WorkflowAssociationInfo[]> Int_WorkflowAssociationInfosByWebs = new System.Collections.Generic.Dictionary<System.Guid, My.WorkflowAssociationInfo[]>();

        System.Web.UI.WebControls.CheckBox[] mControlsDaysOfWeek
        {
            get { return mStaticVariables.GetVariables(this.ViewState).Int_ControlsDaysOfWeek; }
            set { mStaticVariables.GetVariables(this.ViewState).Int_ControlsDaysOfWeek = (value); }
        }

        /// <summary>
        /// Marker text for "last day of month" entries in lstTimes. PeriodicityDescription later
        /// replaces it with lower-case "last".
        /// </summary>
        const string mLastDayName = "Last";
        /// <summary>
        /// Heading shown above the date/time picker for each periodicity. Periodicities without an
        /// entry, such as Minute, get an empty heading from the mSelectedPeriodicity setter.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<My.Periodicity, string> mTitleSelectDateTimes = new System.Collections.Generic.Dictionary<My.Periodicity, string>()
        {
            { My.Periodicity.One_time, "Select date and time" },
            { My.Periodicity.Hour, "Select minute" },
            { My.Periodicity.Day, "Select time" },
            { My.Periodicity.Week, "Select days of week and time" },
            { My.Periodicity.Month, "Select day and time" },
            { My.Periodicity.Year, "Select date and time" },
        };

        /// <summary>
        /// if mListsLevel == My.ListsLevel.Web returns mSPWebCurrent. 
        /// If mListsLevel == My.ListsLevel.Site then loads using cmbSites and returns loaded information.
        /// Same every time
        /// </summary>
        public Microsoft.SharePoint.SPWeb mSelectedWeb
        {
            get
            {
                // At Site level the web comes from cmbSites, and the combo is filled on first
                // access. Each SPWeb from AllWebs is disposed right after its title and ID are
                // copied into a ListItem.
                if (mListsLevel == My.ListsLevel.Site)
                {
                    if (this.cmbSites.Items.Count == 0)
                    {
                        this.cmbSites.Items.AddRange(this.mSPSiteCurrent.AllWebs.Cast<Microsoft.SharePoint.SPWeb>().Select(it => { using (it) return new ListItem() { Text = it.Title, Value = it.ID.ToString() }; }).ToArray());
                    }
                    // An unparsable combo value falls back to Guid.Empty before the web is looked
                    // up.
                    return My.Shared.GetWeb(this.mSPSiteCurrent, My.Shared.TryParse<System.Guid>(My.Shared.ToString(this.cmbSites.SelectedItem.Value)) ?? System.Guid.Empty);
                }
                else
                {
                    return this.mSPWebCurrent;
                }
            }
            set
            {
                // The site selectors, in both edit and display form, are only visible when lists
                // are chosen at Site level.
                this.crlDispSites.Visible = this.crlEditSites.Visible = mListsLevel == My.ListsLevel.Site;
                if (mListsLevel == My.ListsLevel.Site)
                {
                    // Finds the index by the position of the web's ID in AllWebs. This relies on
                    // the combo having been filled in the same AllWebs order; a null web clears
                    // the selection.
                    this.cmbSites.SelectedIndex = value == null ? -1 : this.mSPSiteCurrent.AllWebs.Cast<Microsoft.SharePoint.SPWeb>().Select(it => it.ID).ToList().IndexOf(value.ID);
                }
                // Clearing the workflow combo makes the getter on the right-hand side of the next
                // assignment refill it from the newly selected web. Writing that value back starts
                // the next cascade step.
                this.cmbWorkFlowAssociations.Items.Clear();
                this.mSelectedWorkflowAssociationName = mSelectedWorkflowAssociationName;
            }
        }

        /// <summary>
        /// Array of WorkflowAssociationInfos by mSelectedWeb
        /// </summary>
        public My.WorkflowAssociationInfo[] mWorkflowAssociationInfos
        {
            get
            {
                // Associations are cached per web ID on this control instance, not through
                // mStaticVariables. As a result, switching between webs within one request queries
                // GetWorkFlowInfos only once per web.
                if (!this.Int_WorkflowAssociationInfosByWebs.Keys.Contains(this.mSelectedWeb.ID))
                {
                    this.Int_WorkflowAssociationInfosByWebs[this.mSelectedWeb.ID] = My.Shared.GetWorkFlowInfos(this.mSelectedWeb);
                }
                return this.Int_WorkflowAssociationInfosByWebs[this.mSelectedWeb.ID];
            }
        }

        /// <summary>
        /// WorkflowAssociationInfo of selected workflow, and list (if exist) on selected web.
        /// </summary>
        public My.WorkflowAssociationInfo mSelectedWorkflowInfo
        {
            get
            {
                // Picks the first association whose name matches the combo. When a list title is
                // also selected, the association must belong to that list; with no list selected,
                // any association of that name qualifies.
                return
                    this.mWorkflowAssociationInfos.Where(
                        it =>
                            it.mSPWorkflowAssociation.Name == mSelectedWorkflowAssociationName
                            && (string.IsNullOrEmpty(mSelectedListName) || (it.mSPList != null && it.mSPList.Title == mSelectedListName))
                        ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Name of selected workflow
        /// </summary>
        string mSelectedWorkflowAssociationName
        {
            get
            {
                //Init cmbWorkFlows items
                if (this.cmbWorkFlowAssociations.Items.Count == 0)
                {
                    // One combo entry per association name: GroupBy keeps the first association of
                    // each name for the "(type)" text. The same workflow attached to several lists
                    // therefore appears once, and the list is chosen in cmbLists.
                    this.cmbWorkFlowAssociations.Items.AddRange(
                        this.mWorkflowAssociationInfos
                        .GroupBy(it => it.mSPWorkflowAssociation.Name)
                        .Select(it => new { workflowInfo = it.First() })
                        .Select(a => new ListItem()
                        {
                            Text = a.workflowInfo.mSPWorkflowAssociation.Name + " (" + a.workflowInfo.mWorkflowType + ")",
                            Value = a.workflowInfo.mSPWorkflowAssociation.Name
                        })
                        .ToArray());
                }                //select by mSelectedWorkflowAssociationName
                return this.cmbWorkFlowAssociations.SelectedItem == null ? null : this.cmbWorkFlowAssociations.SelectedItem.Value;
            }
            set
            {
                // An unknown name gives IndexOf -1, which clears the selection. Clearing cmbLists
                // next forces the list getter to refill it for this workflow before its value is
                // written back to rerun the list cascade.
                this.cmbWorkFlowAssociations.SelectedIndex = value == null || this.cmbWorkFlowAssociations.Items.Count == 0 ? -1
                    : this.cmbWorkFlowAssociations.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value);
                this.cmbLists.Items.Clear();
                this.mSelectedListName = this.mSelectedListName;
            }
        }

        bool mAlwaysRunLastVersion
        {
            get { return this.chkAlwaysRunLastVersion.Checked; }
            set { this.chkAlwaysRunLastVersion.Checked = value; this.lblAlwaysRunLastVersion.Text = value ? "yes" : "no"; }
        }

        bool mRunParallel
        {
            // Reports false whenever the run-parallel panel is hidden, regardless of the checkbox
            // state, so a stale check is never saved.
            get { return this.mRunParallelVisible ? this.chkRunParallel.Checked : false; }
            set { this.chkRunParallel.Checked = value; this.lblRunParallel.Text = value ? "yes" : "no"; }
        }

        bool mRunParallelVisible
        {
            get { return this.pnlEditRunParallel.Visible; }
            set { this.pnlDispRunParallel.Visible = this.pnlEditRunParallel.Visible = value; }
        }

        bool mRealTimeLogging
        {
            get { return this.chkRealTimeLogging.Checked; }
            set { this.chkRealTimeLogging.Checked = value; this.lblRealTimeLogging.Text = value ? "yes" : "no"; }
        }

        /// <summary>
        /// Title of list selected in cmbLists for the selected workflow
        /// </summary>
        string mSelectedListName
        {
            get
            {
                // Fills cmbLists with the distinct titles of lists carrying the selected workflow
                // name. Associations without a list, such as site workflows, add nothing.
                if (this.cmbLists.Items.Count == 0)
                {
                    this.cmbLists.Items.AddRange(
                        this.mWorkflowAssociationInfos
                        .Where(it => it.mSPWorkflowAssociation.Name == this.mSelectedWorkflowAssociationName && it.mSPList != null)
                        .GroupBy(it => it.mSPList.Title)
                        .Select(it => new { workflowInfo = it.First() })
                        .Select(a => new ListItem()
                        {
                            Text = a.workflowInfo.mSPList.Title,
                            Value = a.workflowInfo.mSPList.Title
                        })
                        .ToArray());
                }
                //select by mSelectedList
                return this.cmbLists.SelectedItem == null ? null : this.cmbLists.SelectedItem.Value;
            }
            set
            {
                // The setter rebuilds everything below the list choice: fields, run-parallel
                // visibility, the list and content-type labels, views, parameter values and the
                // event data. It then selects the list's default view, which in turn resets the
                // item and field choices.
                this.cmbLists.SelectedIndex = value == null || this.cmbLists.Items.Count == 0 ? -1
                    : this.cmbLists.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value);
                this.cmbFields.Items.Clear();
                My.WorkflowAssociationInfo info = this.mSelectedWorkflowInfo;
                // Run-parallel is offered only for list and content-type workflows.
                this.mRunParallelVisible = info != null && (info.mWorkflowType == My.WorkflowType.List || info.mWorkflowType == My.WorkflowType.ContentType);
                this.CrlWorkflowTypeVisible = this.cmbLists.Visible = info != null;
                txtListItemsByQuery.Text = Properties.Resources.CamlQueryExample;
                Microsoft.SharePoint.SPList spList = info == null ? null : info.mSPList;
                // The display label is also the storage that mSelectedList reads, so the selected
                // list title is always the one written here.
                this.LblListText = (this.CrlsListVisible = spList != null) ? spList.Title : "";
                this.mListItemsType = My.ListItemsType.AllItems;
                this.cmbListViews.Items.Clear();
                // Only views that are not hidden are offered. With no list, the combo stays empty
                // and the view selection is null.
                this.cmbListViews.Items.AddRange((spList == null ? new Microsoft.SharePoint.SPView[0]
                    : spList.Views.Cast<Microsoft.SharePoint.SPView>().Where(it => it.Hidden == false))
                    .Select(it => new ListItem() { Text = it.Title, Value = it.ID.ToString() }).ToArray());
                this.mSelectedListView = spList == null ? null : spList.DefaultView;
                Microsoft.SharePoint.SPContentType spContentType = info == null ? null : info.mSPContentType;
                this.LblContentTypeText = (this.CrlContentTypeVisible = spContentType != null) ? spContentType.Name : "";
                My.WorkflowAssociationPropertiesInfo newPropertiesInfo = My.Shared.GetWorkflowAssociationPropertiesInfo(this.mSelectedWeb, info == null ? null : info.mSPWorkflowAssociation);
                this.mWorkflowAssociationPropertiesInfo = newPropertiesInfo;
                My.WorkflowAssociationParameterInfo[] associationInfoParameters = newPropertiesInfo.mWorkflowAssociationParameterInfos;
                // Starts the parameter values from each parameter's default, keyed by parameter
                // name. ToDictionary throws if two parameters share a name.
                this.mWorkflowParamValues = associationInfoParameters
                    .Select(it => new My.ValuesGroup<string, My.ValuesGroup<string, string>> { mVal1 = it.mName, mVal2 = it.mDefaultValue })
                    .ToDictionary(p => p.mVal1, el => el.mVal2);
                // Declarative workflows with parameters get the parameter button. Non-declarative
                // ones get the free-text event-data box. A declarative workflow with zero
                // parameters shows neither, and the event-data row is hidden.
                bool declarativeWorkflow = info != null && info.mSPWorkflowAssociation.IsDeclarative;
                bool visibleMode1pnlParams = declarativeWorkflow && associationInfoParameters.Length > 0;
                var visibleMode2txtEventData = info != null && declarativeWorkflow == false;
                this.TblRowEventDataVisible = visibleMode1pnlParams || visibleMode2txtEventData;
                this.btnSetWorkflowParameters.Visible = visibleMode1pnlParams;
                this.txtEventData.Visible = visibleMode2txtEventData;
                this.LblWorkflowTypeText = declarativeWorkflow ? "declarative" : "custom";
                // Only declarative workflows get generated event-data XML from the default
                // parameter values; otherwise the text is reset to empty.
                this.mTxtEventDataText = info != null && declarativeWorkflow != false ? My.Shared.GetWorkflowAssociationPropertiesEventDataXmlFromValues(this.mSPWebCurrent, mListsLevel, associationInfoParameters, mWorkflowParamValues) : "";
            }
        }

        Microsoft.SharePoint.SPList mSelectedList
        {
            get
            {
                // Resolves the list by matching the title in lblDispList against lists of the
                // selected web's associations. It is recomputed on every access and returns null
                // when the label is empty.
                return mWorkflowAssociationInfos.Where(it => it.mSPList != null && it.mSPList.Title == this.LblListText).Select(it => it.mSPList).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns ID of mSelectedList (if not null).
        /// </summary>
        public Guid? mSelectedListId
        {
            get
            {
                return mSelectedList == null ? null : (Guid?)mSelectedList.ID;
            }
        }

        /// <summary>
        /// Gets type of list items by checked radio button; sets checked state of the radio buttons.
        /// </summary>
        public My.ListItemsType mListItemsType
        {
            get
            {
                // First throws if no radio button is checked, so one of the four must always be
                // on.
                return this.mListItemsTypeControls.Where(it => it.Key.Checked).First().Value;
            }
            set
            {
                // Checks exactly the radio button mapped to the value and unchecks the rest. It
                // then calls the checked-changed handler so the single-item button and query panel
                // are enabled to match.
                foreach (var pair in mListItemsTypeControls.Select(it => it).ToArray()) pair.Key.Checked = pair.Value == value;
                this.rbnListItemsCheckedChanged(null, null);
            }
        }

        /// <summary>
        /// View of mSelectedList selected in cmbListViews.
        /// Setting it resets selected list item and selected field.
        /// </summary>
        public Microsoft.SharePoint.SPView mSelectedListView
        {
            get
            {
                // Looks the view up by the ID string stored as the combo value. It returns null
                // when nothing is selected or no list is resolved.
                return cmbListViews.SelectedItem == null || mSelectedList == null ? null :
                    mSelectedList.Views.Cast<Microsoft.SharePoint.SPView>().Where(it => it.ID.ToString() == cmbListViews.SelectedItem.Value).FirstOrDefault();
            }
            set
            {
                // A view absent from the combo gives IndexOf(null), which is -1 and clears the
                // selection.
                this.cmbListViews.SelectedIndex = value == null ? -1
                    : this.cmbListViews.Items.IndexOf(this.cmbListViews.Items.Cast<ListItem>().Where(it => it.Value == value.ID.ToString()).FirstOrDefault());
                // A new view invalidates the chosen item. Reassigning mSelectedField runs its
                // getter, which fills cmbFields on first use and selects a field.
                mSelectedListItemId = null;
                this.mSelectedField = mSelectedField;
            }
        }

        public int? mSelectedListItemId
        {
            get
            {
                SPList spList = mSelectedList;
                int? setSelectedListItem = mStaticVariables.GetVariables(ViewState).Int_SelectedListItemId;
                // The stored ID is returned only while the list and view resolve and an item with
                // that ID is among the items GetListItems returns for the view.
                return (setSelectedListItem == null || mSelectedList == null || mSelectedListView == null) ? null :
                    (int?)My.Shared.GetListItems(spList, mSelectedListView, null, null, true)
                    .Where(it => it.ID == setSelectedListItem).Select(it => it.ID).FirstOrDefault();
            }
            set
            {
                // Stores the ID first, then validates it against the view's items and clears it
                // again if no item matches. The visible label shows the item's first shown field
                // value, or its numeric ID when the list has no shown fields.
                int? setSelectedListItem = mStaticVariables.GetVariables(ViewState).Int_SelectedListItemId = value;
                SPList spList = mSelectedList;
                SPListItem spSelectedListItemTemp = (spList == null || mSelectedListView == null) ? null :
                    My.Shared.GetListItems(spList, mSelectedListView, null, null, true)
                    .Where(it => it.ID == setSelectedListItem).FirstOrDefault();
                if (spSelectedListItemTemp == null) mStaticVariables.GetVariables(ViewState).Int_SelectedListItemId = null;
                Guid[] idsList = spList == null ? new Guid[0] : My.Shared.GetShowedListFieldIds(spList);
                this.lblListItemOne.Text = spSelectedListItemTemp == null ? "" : (idsList.Length == 0 ? spSelectedListItemTemp.ID.ToString() : My.Shared.ToString(spSelectedListItemTemp[idsList[0]]));
            }
        }

        /// <summary>
        /// Field of mSelectedList selected in cmbFields.
        /// Fills cmbFields with fields of mSelectedList on first access.
        /// </summary>
        public Microsoft.SharePoint.SPField mSelectedField
        {
            get
            {
                SPList spList = mSelectedList;
                //If no items - we get items, set selected item and return
                if (this.cmbFields.Items.Count == 0 && spList != null)
                {
                    // Groups the list's fields by display title. Titles used by more than one
                    // field get their internal name appended, so two fields titled Status with
                    // internal names Status and Status0 appear as "Status (Status)" and "Status
                    // (Status0)", while a unique title appears alone.
                    var fields = ((new[] { new { ValsGroup = spList.Fields.Cast<SPField>().Select(it => new { NameId = it.Title, it }).GroupBy(it => it.NameId) }, })
                        .Select(
                        af => af.ValsGroup
                            .Select(
                            abf => abf.Count() > 1
                                ? abf.Select(abf2 => new { text = abf2.it.Title + " (" + abf2.it.InternalName + ")", field = abf2.it })
                                : abf.Select(abf2 => new { text = abf2.it.Title, field = abf2.it })
                            )
                        )
                        .SelectMany(it => it.AsEnumerable())
                        .SelectMany(it => it)).ToArray();
                    // Entries are sorted by text and the first is preselected, so a field is
                    // always selected once the combo has items.
                    this.cmbFields.Items.AddRange(fields.OrderBy(it => it.text).Select(it => new ListItem() { Text = it.text, Value = it.field.Id.ToString() }).ToArray());
                    this.cmbFields.SelectedIndex = 0;
                }
                //get selectedItem.field
                string selectedId = this.cmbFields.SelectedItem == null ? "" : this.cmbFields.SelectedItem.Value;
                // The field is found by the Id string stored as the combo value.
                return spList != null && spList.Fields.Count != 0 ? spList.Fields.Cast<SPField>().Where(it => it.Id.ToString() == selectedId).FirstOrDefault() : null;
            }
            set
            {
                // When no entry matches, FirstOrDefault over the index sequence yields 0, so the
                // first field is selected instead of clearing the selection. A null field or empty
                // combo gives -1.
                cmbFields.SelectedIndex = value == null || cmbFields.Items.Count == 0 ? -1
                    : cmbFields.Items.Cast<ListItem>().Select((it2, ind2) => new { it2, ind2 })
                    .Where(pair => pair.it2.Value == value.Id.ToString()).Select(pair => pair.ind2).FirstOrDefault();
            }
        }

        public My.WorkflowAssociationPropertiesInfo mWorkflowAssociationPropertiesInfo
        {
            get { return mStaticVariables.GetVariables(this.ViewState).Int_WorkflowAssociationPropertiesInfo; }
            set { mStaticVariables.GetVariables(this.ViewState).Int_WorkflowAssociationPropertiesInfo = (value); }
        }


        public System.Collections.Generic.Dictionary<string, My.ValuesGroup<string, string>> mWorkflowParamValues
        {
            // Returns a fresh empty dictionary when nothing is stored, without saving it. Changes
            // to that returned instance are therefore lost unless assigned back.
            get { return mStaticVariables.GetVariables(this.ViewState).Int_WorkflowParamValues ?? new Dictionary<string, My.ValuesGroup<string, string>>(); }
            set { mStaticVariables.GetVariables(this.ViewState).Int_WorkflowParamValues = (value); }
        }

        /// <summary>
        /// Backing field reached through GetVariables. Page_Load resets it to an empty dictionary
        /// on the first request.
        /// </summary>
        System.Collections.Generic.Dictionary<string, My.ValuesGroup<string, string>> Int_WorkflowParamValues = new System.Collections.Generic.Dictionary<string, My.ValuesGroup<string, string>>();

        /// <summary>
        /// Gets/sets periodicity of triggers selected in cmbPeriodicity; on first access fills cmbPeriodicity and selects One_time.
        /// </summary>
        private My.Periodicity mSelectedPeriodicity
        {
            get
            {
                //Init cmbPeriodicity.Items
                if (this.cmbPeriodicity.Items.Count == 0)
                {
                    // Fills the combo with every Periodicity value, using the text with
                    // underscores replaced by spaces. The setter call that follows reenters this
                    // getter, but the items are present by then, so there is no further recursion.
                    this.cmbPeriodicity.Items.AddRange(Enum.GetValues(typeof(My.Periodicity)).Cast<My.Periodicity>().Select(it => new ListItem() { Text = GetCmbPeriodicityText(it), Value = it.ToString() }).ToArray());
                    this.mSelectedPeriodicity = My.Periodicity.One_time;
                }
                //select by mSelectedPeriodicity
                return My.Shared.TryParse<My.Periodicity>(this.cmbPeriodicity.SelectedItem.Value).Value;
            }
            set
            {
                this.cmbPeriodicity.SelectedIndex = this.cmbPeriodicity.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value.ToString());
                //controls visibility
                My.Periodicity periodicity = this.mSelectedPeriodicity;
                // Each flag below shows a picker part only when the periodicity needs it. For
                // Week, for example, the recurrence and day panels show along with hours and
                // minutes, while date, days, month and the times list stay hidden. One_time shows
                // date, hours and minutes but no recurrence.
                this.pnlRecurTimes.Visible = periodicity == My.Periodicity.Minute || periodicity == My.Periodicity.Hour || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Week || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.pnlDaysOfWeek.Visible = periodicity == My.Periodicity.Week;
                this.crlDateTime.DateVisible = periodicity == My.Periodicity.One_time;
                this.crlDateTime.MinutesVisible = periodicity == My.Periodicity.One_time || periodicity == My.Periodicity.Hour || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Week || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.crlDateTime.HoursVisible = periodicity == My.Periodicity.One_time || periodicity == My.Periodicity.Day || periodicity == My.Periodicity.Week || periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.crlDateTime.DaysVisible = periodicity == My.Periodicity.Month || periodicity == My.Periodicity.Year;
                this.crlDateTime.MonthVisible = periodicity == My.Periodicity.Year;
                this.pnlTimes.Visible = mSelectedPeriodicity == My.Periodicity.Hour || mSelectedPeriodicity == My.Periodicity.Day || mSelectedPeriodicity == My.Periodicity.Month || mSelectedPeriodicity == My.Periodicity.Year;
                this.lblSelectDateTimesTitle.Text = mTitleSelectDateTimes.Keys.Contains(periodicity) ? mTitleSelectDateTimes[periodicity] : "";
                // The recurrence unit label shows the lower-cased enum name, for example "week".
                this.lblRecurType.Text = this.cmbPeriodicity.SelectedItem.Value.ToLower();
                // Changing periodicity always empties lstTimes, because stored entries are
                // formatted for the old periodicity. Anything that fills lstTimes must run after
                // this setter.
                this.DeleteTimes();
            }
        }

        /// <summary>
        /// Dates of the coming week whose days are checked in pnlDaysOfWeek
        /// </summary>
        private System.DateTime[] mSelectedDaysOfWeek
        {
            get
            {
                //init daysofweek
                if (mControlsDaysOfWeek == null)
                {
                    // The seven checkboxes are built once from the current culture's abbreviated
                    // day names and kept in the variables object. Their text is what the setter
                    // compares against.
                    mControlsDaysOfWeek = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames
                        .Select(it => new System.Web.UI.WebControls.CheckBox() { Text = it })
                        .ToArray();
                }
                // These controls are created in code, so they must be added to the panel again on
                // each request. Page_Load reads this property on every request for that reason.
                if (pnlDaysOfWeek.Controls.Count == 0)
                {
                    Array.ForEach(mControlsDaysOfWeek, it => pnlDaysOfWeek.Controls.Add(it));
                }
                string[] daysNamesAbbreviatedSelected = mControlsDaysOfWeek.Where(it => it.Checked).Select(it => it.Text).ToArray();
                DateTime dateTimeNow = System.DateTime.Now;
                // Returns today and the next six days whose abbreviation is checked, in date
                // order. If today is Wednesday and the Monday and Friday boxes are checked, the
                // result holds Friday (today + 2) and Monday (today + 5).
                return new int[7].Select((it2, ind2) => ind2)
                    .Select(it => dateTimeNow.AddDays(it)).Select(a => new { dateTime = a, dayOfWeekAbbreviature = My.Shared.GetDayOfWeekAbbreviature(a) })
                    .Where(a => daysNamesAbbreviatedSelected.Contains(a.dayOfWeekAbbreviature))
                    .Select(a => a.dateTime).ToArray();
            }
            set
            {
                // Ticks each checkbox whose text matches the abbreviation of any given date and
                // unticks the rest. It needs the checkboxes to exist, which the getter guarantees
                // when run first; null clears all boxes.
                string[] daysNamesAbbreviated = (value == null ? new DateTime[0] : value).Select(it => My.Shared.GetDayOfWeekAbbreviature(it)).ToArray();
                for (int ind = 0; ind < mControlsDaysOfWeek.Length; ind++)
                {
                    this.mControlsDaysOfWeek[ind].Checked = daysNamesAbbreviated.Contains(mControlsDaysOfWeek[ind].Text);
                }
            }
        }

        public string mTxtEventDataText
        {
            get { return mStaticVariables.GetVariables(this.ViewState).Int_TxtEventDataText; }
            // The setter writes both the stored copy and the visible text box; the getter reads
            // only the stored copy.
            set { txtEventData.Text = mStaticVariables.GetVariables(this.ViewState).Int_TxtEventDataText = value; }
        }
        string Int_TxtEventDataText;

        /// <summary>
        /// value of txtRecurTimes
        /// </summary>
        private int RecurTimes { get { int? i = My.Shared.TryParse<int>(txtRecurTimes.Text); return i == null ? 1 : (int)i; } }
        private My.ValuesGroup<string, System.DateTime, bool>[] mSelectedDateTimes
        {
            get
            {
                var retVal = new My.ValuesGroup<string, System.DateTime, bool>[0];
                switch (this.mSelectedPeriodicity)
                {
                    // These periodicities derive their trigger times from the picker instead of
                    // lstTimes. One_time uses the picked date, Minute uses now, and Week uses the
                    // checked days of the coming week.
                    case My.Periodicity.One_time:
                    case My.Periodicity.Minute:
                    case My.Periodicity.Week:
                        //uses CrlDateTime and mSelectedDaysOfWeek
                        System.DateTime[] daysOfWeekSelected = new DateTime[0];
                        switch (this.mSelectedPeriodicity)
                        {
                            case My.Periodicity.One_time:
                                daysOfWeekSelected = new DateTime[] { this.crlDateTime.SelectedDate };
                                break;
                            case My.Periodicity.Minute:
                                daysOfWeekSelected = new DateTime[] { DateTime.Now };
                                break;
                            case My.Periodicity.Week:
                                daysOfWeekSelected = this.mSelectedDaysOfWeek;
                                break;
                        }
                        // Each day keeps its date but takes hour and minute from the picker, with
                        // seconds set to 0. A Friday with the picker at 09:30 becomes that Friday
                        // at 09:30:00, and mVal1 holds its schedule string.
                        retVal = daysOfWeekSelected
                            .Select(selectedDay => new { selectedDay, dateTime = new System.DateTime(selectedDay.Year, selectedDay.Month, selectedDay.Day, this.crlDateTime.SelectedDate.Hour, this.crlDateTime.SelectedDate.Minute, 0) })
                            .Select(a => new { a, isLastDaySelected = this.crlDateTime.IsLastDaySelected })
                            .Select(a => new My.ValuesGroup<string, DateTime, bool>()
                            {
                                mVal1 = My.Shared.ConvertToDateScheduleString(a.a.dateTime, a.isLastDaySelected),
                                mVal2 = a.a.dateTime,
                                mVal3 = a.isLastDaySelected
                            })
                            .ToArray();
                        break;
                    case My.Periodicity.Hour:
                    case My.Periodicity.Day:
                    default:
                        // Hour, Day, Month, Year and any other value read the schedule strings in
                        // lstTimes. Entries that fail to parse are dropped, and the rest are
                        // ordered by date.
                        retVal = this.lstTimes.Items.Cast<ListItem>()
                            .Select(it => new { it, tryParse = new System.Func<System.Collections.Generic.KeyValuePair<System.DateTime, bool>?>(() => { System.Nullable<System.DateTime> outSelectedDateTime; System.Nullable<bool> outIsLastDaySelected; My.Shared.ConvertFromDateScheduleString(it.Value, out outSelectedDateTime, out outIsLastDaySelected); return outSelectedDateTime == null || outIsLastDaySelected == null ? (System.Collections.Generic.KeyValuePair<System.DateTime, bool>?)null : new System.Collections.Generic.KeyValuePair<System.DateTime, bool>(outSelectedDateTime.Value, outIsLastDaySelected.Value); } ).Invoke() })
                            .Where(a => a.tryParse != null)
                            .Select(a => new { a, dateTimePair = a.tryParse.Value })
                            .OrderBy(a => a.dateTimePair.Key)
                            .Select(a => new My.ValuesGroup<string, DateTime, bool>()
                            {
                                mVal1 = a.a.it.Value,
                                mVal2 = a.dateTimePair.Key,
                                mVal3 = a.dateTimePair.Value
                            })
                            .ToArray();
                        break;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Triggers description
        /// </summary>
        private string PeriodicityDescription
        {
            get
            {
                //uses txtRecurTimes
                int recurTimes = this.RecurTimes;
                //uses lstTimes
                My.ValuesGroup<string, System.DateTime, bool>[] valKeyValDateTimes = this.mSelectedDateTimes;
                //uses mSelectedPeriodicity
                My.Periodicity selectedPeriodicity = mSelectedPeriodicity;
                string retVal = "";
                // Builds the recurrence phrase from the count and periodicity text. With 3 and Day
                // it is "every 3 days"; with 1 and Hour it is "every hour".
                string recurTimesDescription = "every" + (recurTimes > 1 ? " " + recurTimes.ToString() : "") + " " + GetCmbPeriodicityText(selectedPeriodicity).ToLower() + (recurTimes > 1 ? "s" : "");
                switch (selectedPeriodicity)
                {
                    case My.Periodicity.One_time:
                        // One_time always yields exactly one date from mSelectedDateTimes, so Last
                        // is its picked date and time.
                        My.ValuesGroup<string, System.DateTime, bool> lastDateTime = valKeyValDateTimes.Last();
                        retVal = "At " + My.TimeDicts.GetDateString(lastDateTime.mVal2) + " " + My.TimeDicts.GetTimeString(lastDateTime.mVal2.Hour, lastDateTime.mVal2.Minute);
                        break;
                    case My.Periodicity.Minute:
                        // Minute only capitalizes the phrase, giving "Every minute" or "Every 5
                        // minutes".
                        retVal = recurTimesDescription.Substring(0, 1).ToUpper()
                            + recurTimesDescription.Substring(1, recurTimesDescription.Length - 1);
                        break;
                    default:
                        // Lists at most five entries joined by commas and adds " etc." beyond
                        // that. Week lists day abbreviations followed by " in " and the last
                        // entry's time, Hour appends "minute(s)", and other kinds use the lstTimes
                        // text. Two Hour entries at minutes 0 and 30 with count 1 read "At 0, 30
                        // minutes every hour".
                        retVal = "At "
                            + My.Shared.ArrayToString(valKeyValDateTimes.Take(5).Select(it => selectedPeriodicity == My.Periodicity.Week
                                ? My.Shared.GetDayOfWeekAbbreviature(it.mVal2)
                                : GetListItemTextFromScheduleString(selectedPeriodicity, it.mVal1).Replace(mLastDayName, "last")).ToArray(), ", ")
                            + (valKeyValDateTimes.Length > 5 ? " etc." : "")
                            + (selectedPeriodicity == My.Periodicity.Hour
                                ? " minute" + (valKeyValDateTimes.Length > 1 ? "s" : "")
                                : selectedPeriodicity == My.Periodicity.Week
                                    ? " in " + My.TimeDicts.GetTimeString(valKeyValDateTimes.Last().mVal2.Hour, valKeyValDateTimes.Last().mVal2.Minute)
                                    : "")
                            + " " + recurTimesDescription;
                        break;
                }
                return retVal;
            }
        }
        /// <summary>
        /// Shows/hides currently visible controls in tblMain. If hide - shows text labels, that contents selected values
        /// </summary>
        private bool EditControlsVisible { get { return this.tblRowEdit1.Visible; } set { this.tblRowEdit1.Visible = this.tblRowEdit2.Visible = this.tblRowEdit3EventData.Visible = this.tblRowEdit4.Visible = this.tblRowEdit5.Visible = value; this.tblRowDisp1.Visible = this.tblRowDisp2.Visible = this.tblRowDisp3EventData.Visible = this.tblRowDisp4.Visible = this.tblRowDisp5.Visible = !value; } }
        /// <summary>
        /// Shows or hides the list, view and item rows in both edit and display form together.
        /// </summary>
        private bool CrlsListVisible { set { crlEditLists.Visible = crlEditListView.Visible = crlEditListItems.Visible = crlDispLists.Visible = crlDispListView.Visible = crlDispListItems.Visible = value; } }
        /// <summary>
        /// Shows only the event-data row matching the current mode, so it depends on
        /// EditControlsVisible having been set first.
        /// </summary>
        private bool TblRowEventDataVisible { set { this.tblRowEdit3EventData.Visible = value && this.EditControlsVisible; this.tblRowDisp3EventData.Visible = value && !this.EditControlsVisible; } }
        /// <summary>
        /// custom or declarative
        /// </summary>
        private string LblWorkflowTypeText { set { lblEditWorkflowType.Text = lblDispWorkflowType.Text = value; } }
        /// <summary>
        /// Selected List title text
        /// </summary>
        private string LblListText { get { return lblDispList.Text; } set { lblDispList.Text = value; } }
        private bool CrlWorkflowTypeVisible { set { crlEditWorkflowType.Visible = crlDispWorkflowType.Visible = value; } }
        /// <summary>
        /// Selected ContentType text
        /// </summary>
        private string LblContentTypeText { set { this.lblEditContentType.Text = this.lblDispContentType.Text = value; } }
        private bool CrlContentTypeVisible { set { crlEditContentType.Visible = crlDispContentType.Visible = value; } }
        //approve selected accounts
        private string CrlPeopleEditorCommaSeparatedAccounts { set { crlPeopleEditor.CommaSeparatedAccounts = lblDispUserAccount.Text = value; } get { return crlPeopleEditor.CommaSeparatedAccounts; } }

        System.Collections.Generic.Dictionary<System.Web.UI.WebControls.RadioButton, My.ListItemsType> mListItemsTypeControls
        {
            get
            {
                // Built anew on each access, mapping each radio button to the list-items type it
                // stands for.
                return new Dictionary<System.Web.UI.WebControls.RadioButton, My.ListItemsType>()
                {
                    { this.rbnListItemsAllItems, My.ListItemsType.AllItems },
                    { this.rbnListItemsAllItemsAndFolders, My.ListItemsType.AllItemsAndFolders },
                    { this.rbnListItemsOne, My.ListItemsType.One },
                    { this.rbnListItemsQuery, My.ListItemsType.CamlQuery }
                };
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (this.DesignMode) return;
            // The error handler switches the form to Error mode, which hides Save, and shows the
            // message.
            mFuncExecuteOnLoadError = exceptionMessage =>
            {
                mListDialogType = My.ListDialogType.Error;
                lblError.Text = "Error occured. " + exceptionMessage;
            };
            //show only the web part of this control
            Microsoft.SharePoint.WebPartPages.WebPart webPart = this.Parent as Microsoft.SharePoint.WebPartPages.WebPart;
            // Requires the control to sit directly in a SharePoint WebPart whose parent is the
            // SPWebPartManager. Every other web part on the page is then hidden.
            Microsoft.SharePoint.WebPartPages.SPWebPartManager webPartManager = (Microsoft.SharePoint.WebPartPages.SPWebPartManager)webPart.Parent;
            System.Web.UI.WebControls.WebParts.WebPart[] webParts = webPartManager.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().ToArray();
            for (int ind = 0; ind < webParts.Length; ind++)
            {
                webParts[ind].Hidden = !ReferenceEquals(webParts[ind], webPart);
            }
            My.Shared.WebPartFixStyles(this, this.mSPWebCurrent);
            // Stores a postback script whose single argument is the "{0}" placeholder. Client code
            // fills in the caret position, and the server routes the resulting "__Page" event to
            // btnFieldInsert_Click near the end of this method.
            this.hidBtnFieldInsertTemplate.Value = My.JavaScriptBuilder.CodeDoPostBack(My.Shared.ConvertToClientControlEventArg("__Page", this.btnFieldInsert.ID, new string[] { "{0}" }));
            if (!IsPostBack)
            {
                // Registers this instance as the variables object on the first request and keeps
                // its key in a hidden field. Every Int_ property depends on this having happened.
                mStaticVariables.SetVariables(this.ViewState, this);
                this.hidStaticVariablesGuid.Value = mStaticVariables.GetVariablesGuid(this.ViewState);
                My.Shared.FixAspForm(this);
            }
            Dictionary<string, string> pageParams = My.Shared.GetPageParams(Request);
            this.Current = this;
            if (!IsPostBack)
            {
                this.mControlsDaysOfWeek = null;
                this.mTxtEventDataText = null;
                this.mWorkflowParamValues = new Dictionary<string, My.ValuesGroup<string, string>>();
                this.hidWebRelativeUrl.Value = My.Shared.GetWebRelativeUrl(this.mSPWebCurrent);
            }
            SPList tasksList = My.Shared.GetTasksList(this.mSPWebCurrent, this.mListsLevel);
            SPListItem spListItemTask = My.Shared.GetTaskListItem(this.mSPWebCurrent, this.mListsLevel, My.Shared.GetListDialogItemId(Request));
            // Remembers the opened task's title. btnSave_Click finds the item again by this name
            // even if the name box has been edited.
            this.mTaskNameOpened = spListItemTask == null ? "" : My.Shared.ToString(spListItemTask["Title"]);
            bool loadFailed = false;
            if (!IsPostBack)
            {
                bool redirectToEditForm;
                // Mode is decided only on the first request; postbacks keep the stored mode.
                this.mListDialogType = My.Shared.GetListDialogType(Request, out redirectToEditForm);
                if (redirectToEditForm)
                {
                    // Sends the user to the tasks list's EditForm.aspx, copying only the ID,
                    // ContentTypeId and IsDlg query parameters that are present.
                    Microsoft.SharePoint.Utilities.SPUtility.Redirect(
                        My.Shared.GetWebRelativeUrl(this.mSPWebCurrent)
                        + My.Consts.ListTasks.mPath(this.mListsLevel)
                        + "/EditForm.aspx?"
                        + My.Shared.ArrayToString(new string[] { "ID", "ContentTypeId", "IsDlg" }
                            .Where(it => pageParams.Keys.Contains(it))
                            .Select(it => it + "=" + pageParams[it]).ToArray(), "&"),
                        Microsoft.SharePoint.Utilities.SPRedirectFlags.Default,
                        this.Context);
                    return;
                }
                if (tasksList == null)
                {
                    this.mListDialogType = My.ListDialogType.Error;
                    this.lblCmbWorkFlowsError.Text = "Can't find list. Reinstall the application.";
                    loadFailed = true;
                }
                else if (spListItemTask == null && (this.mListDialogType == My.ListDialogType.Disp || this.mListDialogType == My.ListDialogType.Edit))
                {
                    this.mListDialogType = My.ListDialogType.Error;
                    this.lblCmbWorkFlowsError.Text = "Can't find list item. Reinstall the application.";
                    loadFailed = true;
                }
                else if (this.mListDialogType == My.ListDialogType.New)
                {
                    //default name of new task: first free "task<number>"
                    string[] taskNames = My.Shared.GetListItems(tasksList).Select(it => My.Shared.ToString(it["Title"])).ToArray();
                    // Proposes the first free default name. With task1 and task2 taken, the loop
                    // tries task1 and task2 and settles on task3.
                    int taskNumber = 1;
                    string taskName;
                    do
                    {
                        taskName = "task" + taskNumber;
                        taskNumber++;
                    } while (taskNames.Contains(taskName));
                    this.txtTaskName.Text = taskName;
                    this.mAlwaysRunLastVersion = true;
                }
            }
            if (!loadFailed)
            {
                // Self-assignment runs the getter, which creates the day checkboxes and re-adds
                // them to their panel. This must happen on every request.
                this.mSelectedDaysOfWeek = this.mSelectedDaysOfWeek;
                if (!IsPostBack)
                {
                    // Self-assignment starts the full cascade: sites, workflows, lists, views and
                    // fields are filled and the first choices selected.
                    this.mSelectedWeb = this.mSelectedWeb;
                    this.mSelectedPeriodicity = this.mSelectedPeriodicity;
                    this.crlPeopleEditor.CommaSeparatedAccounts = this.mSPWebCurrent.CurrentUser.LoginName;
                    // Stored values are loaded after the defaults above, so they override them;
                    // the default run-as user is the current user.
                    if (this.mListDialogType != My.ListDialogType.New)
                    {
                        if (spListItemTask != null)
                        {
                            this.LoadFromSpListItem(spListItemTask);
                        }
                        else
                        {
                            this.lblTxtTaskNameError.Text = "Can't find list item. Reopen site.";
                            this.mListDialogType = My.ListDialogType.Error;
                            loadFailed = true;
                        }
                    }
                }
            }
            if (!loadFailed)
            {
                // Reruns the item setter each request so the selected item is revalidated against
                // the current view and its label refreshed.
                this.mSelectedListItemId = this.mSelectedListItemId;
                if (this.mListDialogType == My.ListDialogType.Disp)
                {
                    this.FillViewControlsInfo();
                }
                if (this.tblUserInfo.Visible = this.mListDialogType == My.ListDialogType.Disp || this.mListDialogType == My.ListDialogType.Edit)
                {
                    // Created/modified details are shown only in Disp and Edit mode, where the
                    // task item is known to exist. Author and editor are shown through read-only
                    // user field controls.
                    this.lblCreatedAt.Text = ((DateTime)spListItemTask["Created"]).ToString();
                    this.pnlUserCreated.Controls.Add(new Microsoft.SharePoint.WebControls.UserField
                    {
                        ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.Display,
                        ListId = tasksList.ID,
                        ItemId = spListItemTask.ID,
                        FieldName = "Author"
                    });
                    this.lblModifiedAt.Text = ((DateTime)spListItemTask["Modified"]).ToString();
                    this.pnlUserModified.Controls.Add(new Microsoft.SharePoint.WebControls.UserField
                    {
                        ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.Display,
                        ListId = tasksList.ID,
                        ItemId = spListItemTask.ID,
                        FieldName = "Editor"
                    });
                }
            }
            string dialogTitle = "";
            switch (this.mListDialogType)
            {
                case My.ListDialogType.New:
                    dialogTitle = "Create New Task";
                    break;
                case My.ListDialogType.Edit:
                    dialogTitle = "Edit Task: " + this.txtTaskName.Text;
                    break;
                case My.ListDialogType.Disp:
                    dialogTitle = "View Task: " + this.txtTaskName.Text;
                    break;
            }
            // The dialog title is empty in Error mode, since no case above matches it.
            My.JavaScriptBuilder.SetStartupScript(this, this.Page, My.JavaScriptBuilder.CodeSetTitleSharepointListDialog(dialogTitle));
            My.JavaScriptBuilder.SetStartupScript(this, this.Page, My.JavaScriptBuilder.CodeSetRibbonEvents(new string[] { "Ribbon.ListForm.Edit.Commit.Publish" }));
            if (pageParams.Keys.Contains("__EVENTARGUMENT"))
            {
                string eventControl;
                string eventName;
                string[] eventArgs;
                if (My.Shared.ConvertFromClientControlEventArg(pageParams["__EVENTARGUMENT"], out eventControl, out eventName, out eventArgs))
                {
                    if (eventControl == "Ribbon" && eventArgs.Length == 1)
                    {
                        // A ribbon event arriving with "False" is posted again with "True" and
                        // this request stops. Save only runs on the confirmed second postback.
                        if (eventArgs[0] == false.ToString())
                        {
                            //repeat postback with confirmed flag
                            My.JavaScriptBuilder.SetStartupScript(this, this.Page, My.JavaScriptBuilder.CodeDoPostBack(My.Shared.ConvertToClientControlEventArg(eventControl, eventName, new string[] { true.ToString() })));
                            return;
                        }
                        if (eventName == "Ribbon.ListForm.Edit.Commit.Publish")
                        {
                            this.btnSave_Click(null, null);
                        }
                    }
                    else if (eventControl == "__Page" && eventArgs.Length == 1 && eventName == this.btnFieldInsert.ID)
                    {
                        this.btnFieldInsert_Click(My.Shared.TryParse<int>(eventArgs[0]));
                    }
                }
            }
        }

        protected void cmbPeriodicity_SelectedIndexChanged(object sender, EventArgs e)
        {
            mSelectedPeriodicity = mSelectedPeriodicity;
        }

        /// <summary>
        /// Inserts field name in txtListItemsByQuery to cursor position
        /// </summary>
        /// <param name="cursorPosition"></param>
        protected void btnFieldInsert_Click(int? cursorPosition)
        {
            // A missing caret or one at or past the last character gives -1, which means append at
            // the end.
            var textCaretIndex = cursorPosition == null || cursorPosition.Value > txtListItemsByQuery.Text.Length - 1 ? -1 : cursorPosition.Value;
            var textCaretIndexJava = textCaretIndex == -1 ? txtListItemsByQuery.Text.Length : My.Shared.ConvertFromCaretPositionJava(txtListItemsByQuery.Text, textCaretIndex);
            SPField field = mSelectedField;
            // Builds a CAML snippet for the selected field. For internal name Status and type
            // Choice it is <FieldRef Name="Status"/><Value Type="Choice">FIELD VALUE</Value>; with
            // no field, nothing is inserted.
            string insertString = field == null ? "" : string.Format("<FieldRef Name=\"{0}\"/><Value Type=\"{1}\">FIELD VALUE</Value>", field.InternalName, field.TypeAsString);
            txtListItemsByQuery.Text = txtListItemsByQuery.Text.Insert(textCaretIndexJava, insertString);
            // Sends script that puts the caret right after the inserted text, converted back to
            // the client's position scheme.
            My.JavaScriptBuilder.SetStartupScript(this, Page, "FunctionSetCaretPosition(\""
                + txtListItemsByQuery.ClientID + "\","
                + My.Shared.ConvertToCaretPositionJava(txtListItemsByQuery.Text, textCaretIndexJava + insertString.Length)
                + ");" + Environment.NewLine + My.JavaScriptBuilder.FunctionSetCaretPosition());
        }

        protected void cmbSites_SelectedIndexChanged(object sender, EventArgs e)
        {
            // These handlers assign each selection to itself so its setter reruns and resets the
            // dependent combos and controls.
            mSelectedWeb = mSelectedWeb;
        }

        protected void cmbWorkFlowAssociations_SelectedIndexChanged(object sender, EventArgs e)
        {
            mSelectedWorkflowAssociationName = mSelectedWorkflowAssociationName;
        }

        protected void cmbLists_SelectedIndexChanged(object sender, EventArgs e)
        {
            mSelectedListName = mSelectedListName;
        }

        protected void cmbListViews_SelectedIndexChanged(object sender, EventArgs e)
        {
            mSelectedListView = mSelectedListView;
        }

        protected void rbnListItemsCheckedChanged(object sender, EventArgs e)
        {
            btnListItemOneSelect.Enabled = rbnListItemsOne.Checked;
            pnlListItemsByQuery.Enabled = rbnListItemsQuery.Checked;
        }

        protected void txtEventData_TextChanged(object sender, EventArgs e)
        {
            mTxtEventDataText = txtEventData.Text;
        }

        protected void btnAddTime_Click(object sender, EventArgs e)
        {
            this.AddTime(this.crlDateTime.SelectedDate, this.crlDateTime.IsLastDaySelected);
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            // All error labels are cleared first. Each check below then stops at the first failure
            // and leaves its message.
            lblTxtTaskNameError.Text = lblCmbWorkFlowsError.Text = lblCmbListViewsError.Text = lblTxtListItemOneError.Text = lblTxtRecurTimesError.Text
                = lblLstTimesError.Text = lblTxtListItemsByQueryError.Text = "";
            SPList tasksList = My.Shared.GetTasksList(this.mSPWebCurrent, this.mListsLevel);
            if (tasksList == null)
            {
                lblCmbWorkFlowsError.Text = "Can't find list. Reinstall the application.";
                return;
            }
            // Finds the opened task again by the name remembered at load, not by the possibly
            // edited name box.
            SPListItem spListItemTaskOpened = My.Shared.GetTaskListItem(this.mSPWebCurrent, this.mListsLevel, mTaskNameOpened);
            if (!this.crlDateTime.CheckValues()) return;
            if (string.IsNullOrEmpty(this.txtTaskName.Text))
            {
                lblTxtTaskNameError.Text = "Task name can't be empty.";
                return;
            }
            if (mListDialogType == My.ListDialogType.New)
            {
                // Only new tasks are checked for a duplicate name.
                if (My.Shared.GetTaskListItem(this.mSPWebCurrent, this.mListsLevel, this.txtTaskName.Text) != null)
                {
                    lblTxtTaskNameError.Text = "Task with that name already exists.";
                    return;
                }
            }
            else
            {
                if (spListItemTaskOpened == null)
                {
                    lblTxtTaskNameError.Text = "Can't find task item in database.";
                    return;
                }
            }
            if (this.cmbWorkFlowAssociations.SelectedItem == null)
            {
                this.lblCmbWorkFlowsError.Text = "Workflow not selected.";
                return;
            }
            if (this.mSelectedWorkflowInfo == null)
            {
                this.lblCmbWorkFlowsError.Text = "Can't find selected workflow.";
                return;
            }
            if (mSelectedWorkflowInfo.mWorkflowType == My.WorkflowType.List && mSelectedListView == null)
            {
                this.lblCmbListViewsError.Text = "View not selected.";
                return;
            }
            // Single-item mode needs the selected item to still exist in the chosen view.
            if (this.rbnListItemsOne.Visible && this.rbnListItemsOne.Checked && this.mSelectedListItemId == null)
            {
                this.lblTxtListItemOneError.Text = "List item not selected.";
                return;
            }
            System.Nullable<int> recurTimes = My.Shared.TryParse<int>(this.txtRecurTimes.Text);
            if (recurTimes == null)
            {
                this.lblTxtRecurTimesError.Text = "Enter number of recur times.";
                return;
            }
            // Zero or negative recurrence counts are refused, so RecurTimes is at least 1 when
            // saving.
            if (recurTimes != null && recurTimes.Value < 1)
            {
                this.lblTxtRecurTimesError.Text = "Number recur times must be whole number greater than 0.";
                return;
            }
            if (this.mSelectedDateTimes.Length == 0)
            {
                this.lblLstTimesError.Text = "Number of start times should be at least one.";
                return;
            }
            //check caml query
            if (mSelectedWorkflowInfo.mSPList != null && this.rbnListItemsQuery.Checked)
            {
                try
                {
                    // Tests the CAML by running it against the list and reading all results. Any
                    // exception counts as an invalid query.
                    this.mSelectedWorkflowInfo.mSPList.GetItems(new SPQuery { Query = txtListItemsByQuery.Text }).Cast<SPListItem>().ToArray();
                }
                catch
                {
                    this.lblTxtListItemsByQueryError.Text = "Wrong CAML query. Check fields name, type, value.";
                    return;
                }
            }
            if (!string.IsNullOrEmpty(crlPeopleEditor.ErrorMessage)) return;
            // LoadToSpListItem reads mSelectedWorkflowInfo without a null check, which the
            // validation above guarantees.
            My.ValuesGroup<string, object>[] newVals = this.LoadToSpListItem();
            if (mListDialogType == My.ListDialogType.New)
            {
                spListItemTaskOpened = My.Threading.List.ItemAdd(ref tasksList, newVals);
            }
            else if (mListDialogType == My.ListDialogType.Edit)
            {
                My.Threading.List.ItemUpdate(
                    ref spListItemTaskOpened
                    , newVals
                    );
            }
            //1. We recreate all items, only edited item with same task name creates role item (we use menu item) for group, if role was created for old item with same task, but previous name
            if (spListItemTaskOpened != null)
            {
                // Rebuilds the tasks' menu items after every save of an existing or newly added
                // item.
                My.Shared.ListTasksItemMenuItemsRecreate(this.mSPSiteCurrent, this.mSPWebCurrent, this.mListsLevel, spListItemTaskOpened);
            }
            this.btnCancel_Click(sender, e);
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            My.Shared.RedirectToListTasks(this.mSPWebCurrent, this.mListsLevel, this.Context);
        }

        /// <returns>Success</returns>
        bool LoadFromSpListItem(SPListItem spListItemTask)
        {
            // Requires Title to be a string and enabled to hold a boolean, since the unboxing cast
            // fails on null.
            this.txtTaskName.Text = (string)spListItemTask["Title"];
            this.chkTaskEnabled.Checked = (bool)spListItemTask["enabled"];
            // The web is set first because its setter resets every later selection. Each following
            // step assumes the earlier selection is already in place.
            this.mSelectedWeb = My.Shared.GetWeb(this.mSPSiteCurrent, My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["webGuid"])) ?? Guid.Empty);
            Guid? workflowGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["workFlowGuid"]));
            // Resolves the latest version of the stored association. When it is not found, an
            // error shows and the workflow combo keeps its default.
            My.WorkflowAssociationInfo workflowInfo = workflowGuid == null ? null : My.Shared.GetWorkflowAssociationLatestVersion(mSelectedWeb, workflowGuid.Value);
            string workflowAssociationName = workflowInfo == null ? null : workflowInfo.mSPWorkflowAssociation.Name;
            if (string.IsNullOrEmpty(workflowAssociationName))
            {
                lblCmbWorkFlowsError.Text = "Can't find workflow.";
            }
            else
            {
                this.mSelectedWorkflowAssociationName = workflowAssociationName;
            }
            // Missing flag values default to always-run-last-version on and run-parallel off.
            this.mAlwaysRunLastVersion = (bool?)spListItemTask["alwaysRunLastVersion"] ?? true;
            this.mRunParallel = (bool?)spListItemTask["runParallel"] ?? false;
            this.mRealTimeLogging = My.Shared.TryParse<bool>(My.Shared.ToString(spListItemTask["realTimeLogging"])) ?? false;
            Guid? listGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["listGuid"]));
            // The stored list ID is mapped to a title among the selected web's associations. The
            // list is then selected by title, since the list combo holds titles.
            string listName = this.mWorkflowAssociationInfos.Where(it => it.mSPList != null && it.mSPList.ID == listGuid).Select(it => it.mSPList.Title).FirstOrDefault();
            if (listGuid != null && string.IsNullOrEmpty(listName))
            {
                this.lblCmbListsError.Text = "Can't find list.";
            }
            else if (listGuid != null && !string.IsNullOrEmpty(listName))
            {
                this.mSelectedListName = listName;
                Guid? listViewGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["listViewGuid"]));
                // A stored view absent from the list shows an error and keeps the default view
                // chosen by the list setter.
                if (mSelectedList != null && !mSelectedList.Views.Cast<SPView>().Select(it => (Guid?)it.ID).Contains(listViewGuid))
                {
                    lblCmbListViewsError.Text = "Can't find view.";
                }
                else
                {
                    mSelectedListView = mSelectedList == null || listViewGuid == null ? null : mSelectedList.Views[listViewGuid.Value];
                }
                // Unpacks the stored list-items value into its type, single item ID and CAML
                // query.
                My.Shared.ConvertToSelectedItems(My.Shared.ToString(spListItemTask["listItems"]), out My.ListItemsType mListItemsTypeSelected, out int? mListItemIdSelectedParsed, out string mListItemsByQuerySelected);
                this.mListItemsType = mListItemsTypeSelected;
                if (mListItemsTypeSelected == My.ListItemsType.One)
                {
                    if (mSelectedList == null || mListItemIdSelectedParsed == null)
                    {
                        lblTxtListItemOneError.Text = "Can't find list item.";
                    }
                    else
                    {
                        this.mSelectedListItemId = mListItemIdSelectedParsed;
                    }
                }
                else if (mListItemsTypeSelected == My.ListItemsType.CamlQuery)
                {
                    this.txtListItemsByQuery.Text = mListItemsByQuerySelected == null ? "" : mListItemsByQuerySelected;
                }
            }
            if (mSelectedWorkflowInfo != null)
            {
                // Event data is restored first. The update callback then lets
                // GetWorkflowParamValuesUpdated replace it while merging the stored parameter
                // values.
                mTxtEventDataText = My.Shared.ToString(spListItemTask["eventData"]);
                mWorkflowParamValues = My.Shared.GetWorkflowParamValuesUpdated(
                    mSelectedWeb,
                    mListsLevel,
                    mSelectedWorkflowInfo,
                    My.Shared.ToString(spListItemTask["eventDataParamValues"]),
                    it => mTxtEventDataText = it);
            }
            // Value throws if triggersType does not parse. The periodicity setter clears lstTimes,
            // so it must run before the times are added below.
            My.Periodicity periodicity = My.Shared.TryParse<My.Periodicity>(My.Shared.ToString(spListItemTask["triggersType"])).Value;
            this.mSelectedPeriodicity = periodicity;
            //Times
            this.txtRecurTimes.Text = My.Shared.ToString(spListItemTask["recurs"]);
            this.DeleteTimes();
            var values = My.Shared.ConvertFromScheduleDateTimes(My.Shared.ToString(spListItemTask["triggersList"]));
            // Each stored schedule string becomes a lstTimes entry formatted for the loaded
            // periodicity.
            this.lstTimes.Items.AddRange(values.Select(it => GetListItem(periodicity, it)).ToArray());
            //CrlDateTime
            mSelectedDaysOfWeek = values
                .Select(it => new { tmp = new System.Func<DateTime?>(() => { System.Nullable<System.DateTime> outSelectedDateTime; System.Nullable<bool> outIsLastDaySelected; My.Shared.ConvertFromDateScheduleString(it, out outSelectedDateTime, out outIsLastDaySelected); return outSelectedDateTime; }).Invoke() })
                .Where(a => a.tmp != null)
                .Select(a => a.tmp.Value).ToArray();
            System.Nullable<System.DateTime> lastSelectedDateTime = null;
            System.Nullable<bool> lastDayIsSelected = null;
            if (values.Length > 0)
            {
                // The picker takes its date from the first stored entry, but only when that entry
                // parses fully.
                My.Shared.ConvertFromDateScheduleString(values[0], out lastSelectedDateTime, out lastDayIsSelected);
            }
            if (lastSelectedDateTime != null && lastDayIsSelected != null)
            {
                this.crlDateTime.SelectedDate = lastSelectedDateTime.Value;
            }
            this.CrlPeopleEditorCommaSeparatedAccounts = My.Shared.ToString(spListItemTask["userToRun"]);
            return true;
        }

        /// <summary>
        /// Collects field values of the task list item from the controls
        /// </summary>
        My.ValuesGroup<string, object>[] LoadToSpListItem()
        {
            System.Collections.Generic.Dictionary<string, object> valKeyVals = new System.Collections.Generic.Dictionary<string, object>();
            My.WorkflowAssociationInfo info = this.mSelectedWorkflowInfo;
            valKeyVals["Title"] = this.txtTaskName.Text;
            valKeyVals["enabled"] = this.chkTaskEnabled.Checked;
            valKeyVals["webGuid"] = mSelectedWeb.ID;
            valKeyVals["webName"] = mSelectedWeb.Title;
            // Keys are the tasks list's field names. An empty string stands for no list or no
            // view.
            valKeyVals["workFlowGuid"] = info.mSPWorkflowAssociation.Id;
            valKeyVals["listGuid"] = info.mSPList == null ? "" : My.Shared.ToString(info.mSPList.ID);
            valKeyVals["workFlowName"] = info.mSPWorkflowAssociation.Name;
            valKeyVals["alwaysRunLastVersion"] = mAlwaysRunLastVersion;
            valKeyVals["runParallel"] = mRunParallel;
            valKeyVals["realTimeLogging"] = mRealTimeLogging;
            valKeyVals["listName"] = info.mSPList == null ? "" : info.mSPList.Title;
            // Combines the checked list-items type, the single item ID and the query text into one
            // stored value.
            valKeyVals["listItems"] = My.Shared.ConvertFromSelectedItems(this.mListItemsTypeControls.Where(it => it.Key.Checked).First().Value, this.mSelectedListItemId, this.txtListItemsByQuery.Text);
            valKeyVals["listViewGuid"] = mSelectedListView == null ? "" : mSelectedListView.ID.ToString();
            My.ValuesGroup<string, System.DateTime, bool>[] valKeyValDateTimes = this.mSelectedDateTimes;
            valKeyVals["triggersType"] = mSelectedPeriodicity.ToString();
            valKeyVals["triggersDescription"] = PeriodicityDescription;
            valKeyVals["recurs"] = txtRecurTimes.Text;
            // Stores the schedule strings of the trigger times, which LoadFromSpListItem parses
            // back into lstTimes.
            valKeyVals["triggersList"] = My.Shared.ConvertToScheduleDateTimes(valKeyValDateTimes.Select(it => it.mVal1).ToArray());
            valKeyVals["eventData"] = this.mTxtEventDataText;
            valKeyVals["eventDataParamValues"] = My.Shared.ConvertWorkflowParamValuesToString(mWorkflowParamValues);
            valKeyVals["userToRun"] = CrlPeopleEditorCommaSeparatedAccounts;
            valKeyVals["createdTime"] = DateTime.Now;
            // Run history fields are reset to null on every save, including edits.
            valKeyVals["lastRuns"] = null;
            valKeyVals["runStatusLinkToLog"] = null;
            if (My.Consts.mDebug)
            {
                try
                {
                    // Debug logging of all values; a logging failure is itself logged instead of
                    // stopping the save.
                    My.Shared.LogOSWriteInformation(
                        "LoadToSpListItem" + Environment.NewLine
                        + "DateTime.Now=" + DateTime.Now + Environment.NewLine
                        + "mSPSiteCurrent.HostName=" + this.mSPSiteCurrent.HostName + Environment.NewLine
                        + My.Shared.ArrayToString(valKeyVals.Select(it => it.Key + " = " + it.Value).ToArray(), Environment.NewLine));
                }
                catch (Exception ex)
                {
                    My.Shared.LogOSWriteError("debug error", ex);
                }
            }
            return valKeyVals.Select(it => new My.ValuesGroup<string, object> { mVal1 = it.Key, mVal2 = it.Value }).ToArray();
        }

        /// <summary>
        /// Deletes all items from lstTimes
        /// </summary>
        void DeleteTimes()
        {
            lstTimes.Items.Clear();
        }

        /// <summary>
        /// Adds date time to times listbox
        /// </summary>
        /// <param name="dateTime"></param>
        void AddTime(DateTime dateTime, bool isLastDaySelected)
        {
            string dateScheduleString = My.Shared.ConvertToDateScheduleString(dateTime, isLastDaySelected);
            // Removes any entry with the same schedule string before adding it again. Times stay
            // unique, and re-adding one moves it to the end, although mSelectedDateTimes sorts
            // them anyway.
            ListItem[] listItemsWithValue = this.lstTimes.Items.Cast<ListItem>().Where(it => it.Value == dateScheduleString).ToArray();
            for (int ind2 = 0; ind2 < listItemsWithValue.Length; ind2++) this.lstTimes.Items.Remove(listItemsWithValue[ind2]);
            this.lstTimes.Items.Add(GetListItem(this.mSelectedPeriodicity, dateScheduleString));
        }

        protected void btnDeleteTime_Click(object sender, EventArgs e)
        {
            if (lstTimes.SelectedItem != null)
            {
                lstTimes.Items.Remove(lstTimes.SelectedItem);
            }
        }

        /// <summary>
        /// This item is type of Edit, but is CheckRights==false so we need another Disp mode procedures
        /// Copies values from Edit mode - mSelected[PropertyName] to Disp labels - lblDisp[ControlName]) using property mListDialogType - for Disp mode and Edit flag - for Edit mode
        /// </summary>
        void FillViewControlsInfo()
        {
            // The task name is HTML-encoded for display, and the query and event data go through
            // GetTextForHtmlElement.
            this.lblDispTaskName.Text = System.Web.HttpUtility.HtmlEncode(this.txtTaskName.Text);
            this.lblDispSites.Text = this.cmbSites.SelectedItem == null ? "" : cmbSites.SelectedItem.Text;
            this.lblDispWorkFlows.Text = this.cmbWorkFlowAssociations.SelectedItem == null ? "" : cmbWorkFlowAssociations.SelectedItem.Text;
            this.lblDispListViews.Text = cmbListViews.SelectedItem == null ? "" : cmbListViews.SelectedItem.Text;
            this.lblDispListItemOne.Text = this.lblDispListItemsQuery.Text = "";
            // The display text follows which radio button is checked; the all-items and folder
            // variants share one text.
            if (this.rbnListItemsOne.Checked)
            {
                this.lblDispListItemsType.Text = "List item: ";
                this.lblDispListItemOne.Text = this.lblListItemOne.Text;
            }
            else if (this.rbnListItemsQuery.Checked)
            {
                this.lblDispListItemsType.Text = "List items, selected by CAML query:";
                this.lblDispListItemsQuery.Text = My.Shared.GetTextForHtmlElement(this.txtListItemsByQuery.Text);
            }
            else
            {
                this.lblDispListItemsType.Text = "List items: all";
            }
            this.lblDispWorkflowEventData.Text = My.Shared.GetTextForHtmlElement(this.mTxtEventDataText);
            this.lblDispTriggers.Text = this.PeriodicityDescription;
        }


        /// <summary>
        /// Gets list item text.
        /// </summary>
        /// <param name="periodicity"></param>
        /// <param name="dateScheduleString"></param>
        /// <returns></returns>
        static string GetListItemTextFromScheduleString(My.Periodicity periodicity, string dateScheduleString)
        {
            // Returns the literal "null" when the schedule string does not parse.
            string text = "null";
            System.Nullable<System.DateTime> dateTime;
            System.Nullable<bool> isLastDaySelected;
            My.Shared.ConvertFromDateScheduleString(dateScheduleString, out dateTime, out isLastDaySelected);
            if (dateTime == null || isLastDaySelected == null) return text;
            System.DateTime dateTimeParsed = dateTime.Value;
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            switch (periodicity)
            {

                // Hour entries show only the minute, Day entries only the time, and Month entries
                // the day with its suffix (or "Last") plus "day" and the time.
                case My.Periodicity.Hour:
                    text = dateTimeParsed.Minute.ToString();
                    break;
                case My.Periodicity.Day:
                    text = My.TimeDicts.GetTimeString(dateTimeParsed.Hour, dateTimeParsed.Minute);
                    break;
                case My.Periodicity.Month:
                    text =
                        (isLastDaySelected.Value ? mLastDayName : dateTimeParsed.Day.ToString() + My.Shared.GetCountWordEnd(dateTimeParsed.Day)) + " day "
                        + My.TimeDicts.GetTimeString(dateTimeParsed.Hour, dateTimeParsed.Minute);
                    break;
                case My.Periodicity.Year:
                    // Gets the format for this culture.
                    string monthDayFormat = culture.DateTimeFormat.MonthDayPattern;   // For InvariantCulture = "MMMM dd"
                    // Splits the culture's month-day pattern around its day part. For the
                    // commented "MMMM dd" pattern the prefix is "MMMM ", so a last-day entry reads
                    // as the month name, "last day", then the time. A pattern starting with the
                    // day gives "Last day" followed by the rest of the pattern.
                    var indFirstD = monthDayFormat.IndexOf("d");
                    var indLastD = monthDayFormat.LastIndexOf("d");
                    var formatAfterDay = monthDayFormat.Substring(indLastD + 1);
                    text = (isLastDaySelected.Value
                        ? (indFirstD == 0 ? "" : dateTimeParsed.ToString(monthDayFormat.Substring(0, indFirstD))) + (indFirstD == 0 ? mLastDayName : mLastDayName.ToLower()) + " day" + (formatAfterDay == "" ? "" : dateTimeParsed.ToString(formatAfterDay))
                        : dateTimeParsed.ToString(monthDayFormat))
                        + " " + My.TimeDicts.GetTimeString(dateTimeParsed.Hour, dateTimeParsed.Minute);
                    break;
            }
            return text;
        }

        /// <summary>
        /// Gets ListItem parsing date schedule string
        /// </summary>
        /// <param name="periodicity"></param>
        /// <param name="dateScheduleString"></param>
        /// <returns></returns>
        static ListItem GetListItem(My.Periodicity periodicity, string dateScheduleString)
        {
            // The text is for display and the value keeps the raw schedule string, which later
            // code parses.
            return new System.Web.UI.WebControls.ListItem
            {
                Text = GetListItemTextFromScheduleString(periodicity, dateScheduleString),
                Value = dateScheduleString
            };
        }

        /// <summary>
        /// Gets Periodicity displayed text in cmbPeriodicity including replacing "_" with " "
        /// </summary>
        /// <param name="periodicity"></param>
        /// <returns></returns>
        static string GetCmbPeriodicityText(My.Periodicity periodicity)
        {
            // One_time becomes "One time"; other names have no underscore and stay unchanged.
            return periodicity.ToString().Replace('_', ' ');
        }

        private void SetParamsCellsEnabledState(bool enabled)
        {
            // Every row of the main table except the button row is switched, so Save and Cancel
            // stay usable.
            Array.ForEach(this.tblMain.Rows.Cast<TableRow>().Where(it => it != this.tblRowButtons).ToArray(), row => row.Enabled = enabled);
        }

    }
}
