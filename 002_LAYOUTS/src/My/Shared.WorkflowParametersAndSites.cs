/*
 * Gathers SharePoint helpers around one main path: locating a workflow's ".xoml.wfconfig.xml"
 * under the web's Workflows folder, parsing its Initiation parameters and fields into
 * WorkflowAssociationPropertiesInfo, and turning those parameter infos plus chosen values back
 * into association or initiation data XML. The other helpers open lists, sites and webs, register
 * opened sites and webs with SiteAndWebDispose and dispose them later, and cover date arithmetic,
 * Base64, reflection-based version and delegate lookups, page refresh and feature checks. Most
 * lookups catch exceptions, log them and return null instead of throwing.
 */
using System;
using System.Xml;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;


namespace My
{  
    public static partial class Shared
    {
        /// <summary>
        /// Walks each subfolder of the web's Workflows folder, reads the first file in it ending in
        /// ".xoml.wfconfig.xml" as UTF-8 (a byte order mark wins if present), and returns its text
        /// once the folder name equals the association name or its base template name. Files in
        /// non-matching folders are still read, and logged when Consts.mDebug is on, before the
        /// name test. A null web, a missing Workflows folder or any SharePoint error is logged and
        /// gives null, as does finding no match.
        /// </summary>
        private static string GetWorkflowConfigXml(SPWeb spWeb, string spWorkflowAssociationName, string spWorkflowAssociationBaseTemplateName)
        {
            #region try { .. } catch (Exception ex)
            
            try
            {
                if(spWeb == null)
                {
                    throw new Exception("spWeb == null");
                }

            	SPFolder tmp1 = spWeb.GetFolder("Workflows");
                
                if(!tmp1.Exists)
                {
                    throw new Exception("tmp1.Exists == false");
                }
                
                foreach(SPFolder spFolder in tmp1.SubFolders.Cast<SPFolder>().ToArray())
                {
                	SPFile xomlWfconfig = spFolder.Files.Cast<SPFile>().Where(it => it.Name.EndsWith(".xoml.wfconfig.xml")).FirstOrDefault();
                    
                    if(xomlWfconfig != null && xomlWfconfig.Exists)
                    {
                        string xml;
                        using (StreamReader reader = new StreamReader(xomlWfconfig.OpenBinaryStream(), Encoding.UTF8, true))
                        {
                            xml = reader.ReadToEnd();
                        }

						if(Consts.mDebug)
                        {
                        	LogOSWriteInformation("xml=" + xml);
                        }
                        
                        string spFolderName = spFolder.Name;
                        
                        if(spWorkflowAssociationName == spFolderName || spWorkflowAssociationBaseTemplateName == spFolderName)
                        {
                            return xml;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            	LogOSWriteError("Can't get workflow config." + Environment.NewLine + "spWorkflowAssociationName=" + spWorkflowAssociationName + ".", spWeb, ex);
            }

            #endregion

            return null;
        }
        
        /// <summary>
        /// Fetches the config XML for the association and parses it with the string overload; a
        /// null XML there yields an empty result rather than null.
        /// </summary>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
        {
        	string xml = GetWorkflowConfigXml(spWeb, spWorkflowAssociation);
        	return GetWorkflowAssociationPropertiesInfo(xml);
        }
        
        /// <summary>
        /// Builds one WorkflowAssociationParameterInfo for each child of Initiation/Parameters that
        /// has both Name and Type attributes, taking display data from the Initiation/Fields child
        /// with the same Name. The content type id comes from WorkflowConfig/Template. Malformed
        /// XML makes LoadXml throw, and nothing here catches it.
        /// </summary>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(string xml)
        {
            WorkflowAssociationPropertiesInfo ret;
            
            // The empty defaults are what a caller receives when xml is null or nodes are absent:
            // "" and a zero-length array, never null.
            ret = new WorkflowAssociationPropertiesInfo
            {
                mContentTypeId = "",
                mWorkflowAssociationParameterInfos = new WorkflowAssociationParameterInfo[0]
            };
            
            if(xml == null)
            {
                return ret;
            }
            
            XmlNode[] xmlNodesParams = new XmlNode[0];
            XmlNode[] xmlNodesFields = new XmlNode[0];

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);
            
            // Only a Parameters element whose parent is Initiation counts; Parameters elements
            // elsewhere in the document are ignored, and with several candidates the first in
            // document order wins.
            XmlNode nodeInitiationParameters = xmlDocument.GetElementsByTagName("Parameters").Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();
            
            if(nodeInitiationParameters != null)
            {
                xmlNodesParams = nodeInitiationParameters.ChildNodes.Cast<XmlNode>().ToArray();
            }

            XmlNode nodeInitiationFields = xmlDocument.GetElementsByTagName("Fields").Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();
            
            if(nodeInitiationFields != null)
            {
                xmlNodesFields = nodeInitiationFields.ChildNodes.Cast<XmlNode>().ToArray();
            }
            
            #region Lambda functions
            
            // Returns the Value of the first child under the node's Default element, which for a
            // text child is its text; with no Default element, or an empty one, the result is
            // null.
            Func<XmlNode, string> funcGetDefaultValue = xmlNode =>
            {
                XmlNode nodeDefault = xmlNode.ChildNodes.Cast<XmlNode>().Where(it1 => it1.Name == "Default").FirstOrDefault();
                
                if(nodeDefault != null)
                {
                    return nodeDefault.ChildNodes.Cast<XmlNode>().Select(it4 => it4.Value).FirstOrDefault();
                }
                
                return null;
            };

            // Choices are read only when the field node has a Format attribute and a CHOICES
            // child; otherwise an empty array. Each choice pairs a display name (its DisplayName
            // attribute, else the node's Value, which is null for an element) in mVal1 with its
            // InnerText in mVal2.
            Func<XmlNode, ValuesGroup<string,string>[]> funcGetChoices = xmlNode =>
        	{
                XmlNode nodeChoices = xmlNode.ChildNodes.Cast<XmlNode>().Where(it => it.Name == "CHOICES").FirstOrDefault();
                
                if(nodeChoices != null)
                {
                    if(xmlNode.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("Format"))
                    {
                    	return nodeChoices.ChildNodes.Cast<XmlNode>().Select
                    	(
                        	xmlNodeChoice => new
                                            {
                                                displayName = xmlNodeChoice.Attributes == null ||
                                                                !xmlNodeChoice.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("DisplayName") ?
                                                            xmlNodeChoice.Value :
                                                            xmlNodeChoice.Attributes["DisplayName"].Value,
                                                value = xmlNodeChoice.InnerText
                                            }
                        )
                        .Select(it => new ValuesGroup<string,string>{mVal1 = it.displayName, mVal2 = it.value}).ToArray();
                    }
                }
            	return new ValuesGroup<string,string>[0];
            };
            
            // Maps the parameter's UserSelectionScope to a comma-separated selection set:
            // "PeopleOnly" gives "User,DL", "PeopleAndGroups" adds "SecGroup,SPGroup", and any
            // other value gives null.
            Func<string, string> funcGetSelectionSet = userSelectionScope =>
            {
            	switch(userSelectionScope)
                {
                    case "PeopleOnly":
                    {
                		return "User,DL";
                    }
                    
                    case "PeopleAndGroups":                            
                    {
                		return "User,DL,SecGroup,SPGroup";
                    }
                    
                    default:
                    {
                    	return null;                                
                    }
                }
            };
            
            #endregion

            // When no field shares the parameter's Name, the parameter node itself is used as the
            // field, so Type, DisplayName, Default and CHOICES are then read from the parameter.
            // SPGroupID and UserSelectionScope always come from the parameter node; a non-integer
            // SPGroupID makes int.Parse throw a FormatException.
            ret.mWorkflowAssociationParameterInfos =
                xmlNodesParams.Select
                (
                    xmlNodeParameter =>
                    new
                    {
                        nodeParameter = xmlNodeParameter,
                        attributesNames = xmlNodeParameter.Attributes.Cast<XmlAttribute>().Select(it2 => it2.Name).ToArray(),
                        // The parameter's field (Initiation/Fields) describes its input.
                        nodeField = xmlNodesFields.FirstOrDefault(it2 => it2.Attributes != null && it2.Attributes["Name"] != null && xmlNodeParameter.Attributes["Name"] != null && it2.Attributes["Name"].Value == xmlNodeParameter.Attributes["Name"].Value) ?? xmlNodeParameter
                    }
                )
                .Where(a => a.attributesNames.Contains("Name") && a.attributesNames.Contains("Type"))
                .Select
                (
                    a =>
                    new
                    {
                        info = a,
                        field =
                            new
                        	{
                                type =         a.nodeField.Attributes["Type"].Value,
                                displayName =
                                	a.nodeField.Attributes["DisplayName"] != null ?
                                		a.nodeField.Attributes["DisplayName"].Value :
                                        "",
                                // Default value
                                defaultValue = funcGetDefaultValue(a.nodeField),
                                // Choices
                                choices =       funcGetChoices(a.nodeField),
                                // Sharepoint people group id
                                sharepointPeopleGroupId =
                                	a.attributesNames.Contains("SPGroupID") ?
                                    int.Parse(a.nodeParameter.Attributes["SPGroupID"].Value) :
                                    (int?)null,
                                // User selection scope
                                selectionSet =
                                	a.attributesNames.Contains("UserSelectionScope") ?
                                    funcGetSelectionSet(a.nodeParameter.Attributes["UserSelectionScope"].Value) :
                                    null
                            }    
                    }
                )
                .Select
                (
                    a =>
                    {
                        // mType holds the field's Type while mValueType holds the parameter's own
                        // Type; with no matching field both are the same value. mDefaultValue
                        // keeps mVal1 empty, so the writer below adds no attributes for a default.
                        return new WorkflowAssociationParameterInfo
                        {
                            mName = a.info.nodeParameter.Attributes["Name"].Value,
                            mDisplayName = a.field.displayName,
                            mType = a.field.type,
                            mValueType = a.info.nodeParameter.Attributes["Type"].Value,
                            // Default value                            
                            mDefaultValue = new ValuesGroup<string,string>
                            {
                                mVal1 = "",
                                mVal2 = a.field.defaultValue
                            },
                            // Choices     
                            mChoices = a.field.choices,
                            // Sharepoint people groupd id
                           	mSharepointPeopleGroupId = a.field.sharepointPeopleGroupId,
                            // User selection scope
                           	mSelectionSet = a.field.selectionSet
                        };
                    }
                )
                .ToArray();
            
            // The Template must be a direct child of WorkflowConfig; without it or without a
            // ContentTypeID attribute the id stays "".
            XmlNode xmlNodeTemplate = xmlDocument.GetElementsByTagName("Template").Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "WorkflowConfig").FirstOrDefault();

            ret.mContentTypeId = xmlNodeTemplate == null || !xmlNodeTemplate.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("ContentTypeID") ?
                                 "" :
                                 xmlNodeTemplate.Attributes["ContentTypeID"].Value;
            
            return ret;
        }

        /// <summary>
        /// Chooses the extended format when any parameter's mType is in
        /// Consts.mWorkflowParamTypesExtended or any installed product name is in
        /// Consts.mSharepointProductsNamesAdvancedWorkflowInitiationDataXml; otherwise the plain
        /// Data format is used.
        /// </summary>
        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(string[] installedSharepointProductsNames, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string, string>> workflowParamValues)
        {
            var extendedParams =    workflowParameterInfos.Where(it => Consts.mWorkflowParamTypesExtended.Contains(it.mType)).Count() > 0 ||
                                    installedSharepointProductsNames.Where(it => Consts.mSharepointProductsNamesAdvancedWorkflowInitiationDataXml.Contains(it)).Count() > 0;

            return GetWorkflowAssociationPropertiesEventDataXmlFromValues(extendedParams, workflowParameterInfos, workflowParamValues);
        }

        /// <summary>
        /// Emits one line per parameter in array order, using the caller's value when
        /// workflowParamValues has the parameter's name as a key and its mDefaultValue otherwise.
        /// mVal1 is inserted as raw attribute text after the element name, while mVal2 is
        /// XML-escaped. For example, parameter Approver with value {"", "a&amp;b"} in plain mode
        /// gives " &lt;Approver&gt;a&amp;amp;b&lt;/Approver&gt;" inside &lt;Data&gt;; extended mode
        /// prefixes "d:" and wraps the lines in the
        /// dfs:myFields/dfs:dataFields/d:SharePointListItem_RW envelope. The lines are passed to
        /// ArrayToString with Environment.NewLine as the separator.
        /// </summary>
        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(bool extendedParams, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string, string>> workflowParamValues)
        {
            return  (extendedParams ?
                    // Advanced workflow association
                    "<dfs:myFields xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:dms=\"http://schemas.microsoft.com/office/2009/documentManagement/types\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\" xmlns:q=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/queryFields\" xmlns:d=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields\" xmlns:ma=\"http://schemas.microsoft.com/office/2009/metadata/properties/metaAttributes\" xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dfs:queryFields /><dfs:dataFields><d:SharePointListItem_RW>" :
                    // Fresh installed workflow association
                    "<Data>") + Environment.NewLine +
            
                      ArrayToString
                      (
                      	workflowParameterInfos
                        .Select(pair => new { pair, parameterName = pair.mName })
                        .Select(a => new { parameter = a, parameterValue = workflowParamValues.Keys.Contains(a.parameterName) ? workflowParamValues[a.parameterName] : a.pair.mDefaultValue })
                        .Select
                        (
                        	a =>
                            " <" + (extendedParams ? "d:" : "") + a.parameter.parameterName + (String.IsNullOrEmpty(a.parameterValue.mVal1) ? "" : " " + a.parameterValue.mVal1) + ">" + System.Security.SecurityElement.Escape(a.parameterValue.mVal2) + "</" + (extendedParams ? "d:" : "") + a.parameter.parameterName + ">"
                        )
                        .ToArray(), Environment.NewLine
                      )
            
                      + Environment.NewLine +
                      
            ((extendedParams ?
              "</d:SharePointListItem_RW></dfs:dataFields></dfs:myFields>" :
              "</Data>"));
        }

        /// <summary>
        /// Finds the association with the given id in the list that GetWorkFlowInfos returns when
        /// passed false, then looks in the default list for the entry with the same BaseId that
        /// EqualsWithoutAssociation reports as equal. An unknown id gives null; more than one match
        /// in either step makes SingleOrDefault throw.
        /// </summary>
        public static WorkflowAssociationInfo GetWorkflowAssociationLatestVersion(SPWeb spWeb, Guid workflowAssociationGuid)
        {
            WorkflowAssociationInfo[] workflowInfosPrevious = GetWorkFlowInfos(spWeb, false);
            WorkflowAssociationInfo[] workflowInfos = GetWorkFlowInfos(spWeb);
            
            WorkflowAssociationInfo workflowInfoPrevious =
                workflowInfosPrevious.Where(it => it.mSPWorkflowAssociation.Id == workflowAssociationGuid).SingleOrDefault();

            WorkflowAssociationInfo ret =
                workflowInfoPrevious == null ?
                    null :
                    workflowInfos.Where(
                                        it =>   it.mSPWorkflowAssociation.BaseId == workflowInfoPrevious.mSPWorkflowAssociation.BaseId &&
                                                WorkflowAssociationInfo.EqualsWithoutAssociation(it, workflowInfoPrevious)
                    ).SingleOrDefault();
            
            return ret;
        }
        
        #region SPWeb/SPList

        /// <summary>
        /// Fetches the list by id with its metadata; any failure, including an unknown id, is
        /// logged and gives null.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, Guid listGuid)
        {
            try
            {
                return spWeb.Lists.GetList(listGuid, true);
            }
            catch (Exception ex)
            {
                LogOSWriteError("", ex);
            }

            return null;
        }

        /// <summary>
        /// The title indexer throws for an unknown title; that failure is swallowed without logging
        /// and null is returned.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, string listTitle)
        {
            try
            {
                return spWeb.Lists[listTitle];
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// SingleOrDefault throws when the selector matches more than one list; that is logged and
        /// null is returned, the same as no match.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, Func<SPList, bool> selector)
        {
            try
            {
                return spWeb.Lists.Cast<SPList>().SingleOrDefault(it => selector(it));
            }
            catch (Exception ex)
            {
                LogOSWriteError("", ex);
            }

            return null;
        }
        
        public static SPList GetListByUrl(SPWeb spWeb, string url)
        {
            try
            {
                // The given url is appended to the web-relative URL with a "/", so it should not
                // start with a slash of its own.
                return spWeb.GetList(GetWebRelativeUrl(spWeb) + "/" + url);                
            }
            catch(Exception ex)
            {
            	LogOSWriteError("", ex);
            }
            
            return null;
        }
        
        public static SPList[] GetLists(SPWeb spWeb)
        {
            return GetLists(spWeb, false);
        }
        
        /// <summary>
        /// Reading DefaultViewUrl is used as a probe: a list whose read succeeds is always
        /// included. When it throws, the list is included only with withCorrupted set and only if
        /// the lower-cased message does not both start with "feature" and contain "not installed",
        /// so lists failing on a missing feature are left out either way. A failure enumerating the
        /// collection itself is logged and gives null, not an empty array.
        /// </summary>
        public static SPList[] GetLists(SPWeb spWeb, bool withCorrupted)
        {
            try
            {
                return spWeb.Lists.Cast<SPList>().Where
                (
                	it =>
                    {
                    	try
                        {
                        	string defaultViewUrl = it.DefaultViewUrl;
                            return true;
                        }
                    	catch(Exception ex)
                        {
                        	string msg = ex.Message.ToLower();
                            
                            if(withCorrupted)
                            {
                                if(!msg.StartsWith("feature") || !msg.Contains("not installed"))
                                {
                                	return true;
                                }
                            }
                        }
                        
                        return false;
                    }
                ).ToArray();
            }
            catch (Exception ex)
            {
                LogOSWriteError("", ex);
            }

            return null;
        }
        
        #endregion
        
        #region Mathematic

        /// <summary>
        /// Tells whether val1 is a whole multiple of val2, with a zero val2 treated as true. For
        /// example 7.5 / 2.5 = 3 gives true and 7 / 2 = 3.5 gives false; a quotient too large for
        /// decimal throws OverflowException.
        /// </summary>
        public static bool IsMultiplicity(decimal val1, decimal val2)
        {
            if(val2 == 0)
            {
                return true;
            }

            decimal quotient = val1 / val2;
            bool ret = Math.Truncate(quotient) == quotient;
            return ret;
        }
        
        /// <summary>
        /// Counts whole calendar months by adding ret + 1 months to the fixed start each time
        /// rather than stepping from the previous result, so month-end clamping does not
        /// accumulate. From the 31st of January, one month lands on the last day of February; if
        /// greater is the 1st of March the count is 1, since two months reaches the 31st of March.
        /// A greater earlier than lower returns 0.
        /// </summary>
        public static int TimeSpanMonth(DateTime lower, DateTime greater)
        {
            int ret = 0;
            DateTime start = lower;

            while (true)
            {
                lower = start.AddMonths(ret + 1);

                if (lower > greater)
                {
                    break;
                }

                ret++;
            }

            return ret;
        }
        
        /// <summary>
        /// Counts whole years the same way; starting on 29 February, one year lands on 28 February,
        /// which already counts as a full year.
        /// </summary>
        public static int TimeSpanYear(DateTime lower, DateTime greater)
        {
            int ret = 0;
            DateTime start = lower;

            while (true)
            {
                lower = start.AddYears(ret + 1);

                if (lower > greater)
                {
                    break;
                }

                ret++;
            }

            return ret;
        }

        #endregion
        
        #region SPSite

        public static SPSite GetSite(Guid siteGuid)
        {
            return GetSite(siteGuid, null);
        }

        /// <summary>
        /// Unlike the Guid overload, constructor failures here are not caught and reach the caller.
        /// </summary>
        public static SPSite GetSite(string siteUrl)
        {
            SPSite site = null;

            site = new SPSite(siteUrl);
            SiteAndWebDispose.Add(site);

            return site;
        }

        /// <summary>
        /// A null token opens the site as the current user, otherwise as the token's user. On
        /// failure the error is logged and null is both registered with SiteAndWebDispose and
        /// returned.
        /// </summary>
        public static SPSite GetSite(Guid siteGuid, SPUserToken spUserToken)
        {
            SPSite site = null;

            #region try { .. } catch (Exception ex)

            try
            {
                site = spUserToken == null ? new SPSite(siteGuid) : new SPSite(siteGuid, spUserToken);
            }
            catch (Exception ex)
            {
            	LogOSWriteError("Can't open site with guid \"" + siteGuid + "\".", ex);
            }

            #endregion

            SiteAndWebDispose.Add(site);

            return site;
        }
        
        public static void DisposeSiteAndWebs(SPSite spSite, params SPWeb[] spWebs)
        {
        	DisposeSiteAndWebs(new SPSite[] {spSite}, spWebs);
        }
        
        /// <summary>
        /// Webs are disposed before the sites that own them.
        /// </summary>
        public static void DisposeSiteAndWebs(SPSite[] spSites, SPWeb[] spWebs)
        {
            DisposeObjects(spWebs);
            DisposeObjects(spSites);
        }
        
        /// <summary>
        /// Each site's WorkflowManager is disposed before the site itself.
        /// </summary>
        public static void DisposeObjects(SPSite[] spSites)
        {
            DisposeObjects(spSites,
                (SPSite it) =>
                    {
                    	it.WorkflowManager.Dispose();
                        it.Dispose();
                    }
            );
        }

        public static void DisposeObjects(SPWeb[] spWebs)
        {
            DisposeObjects(spWebs,
                (SPWeb it) =>
                    {
                    	it.Dispose();
                    }
            );
        }
        
        /// <summary>
        /// Null entries are skipped and each dispose call has its own catch, so one failing object
        /// does not stop the rest; the outer catch logs failures such as a null array.
        /// </summary>
        public static void DisposeObjects<T>(T[] objects, Action<T> funcDispose)
        {
			#region try { .. } catch (Exception ex)

			try
			{
				Array.ForEach ( objects.Where(it => it != null).ToArray(), it => { try { funcDispose(it); } catch { } });
			}
			catch (Exception ex)
			{
				LogOSWriteError("Dispose objects", ex);
			}
            
            #endregion
        }
        
        #endregion
        
        #region SPWeb

        /// <summary>
        /// A null webGuid calls the parameterless OpenWeb, otherwise the web with that id is
        /// opened. AllowUnsafeUpdates is turned on for every web returned here. Whatever web ends
        /// up assigned, including null after a failed open, is registered with SiteAndWebDispose.
        /// </summary>
        public static SPWeb GetWeb(SPSite spSite, Guid? webGuid)
        {
            SPWeb web = null;

            #region try { .. } catch (Exception ex)

            try
            {
            	web = !webGuid.HasValue ? spSite.OpenWeb() : spSite.OpenWeb(webGuid.Value);                
            	web.AllowUnsafeUpdates = true;
            }
            catch (Exception ex)
            {
            	LogOSWriteError("Get web with guid \"" + webGuid + "\".", ex);                
            }

            #endregion

            SiteAndWebDispose.Add(web);
            
            return web;
        }
        
        /// <summary>
        /// Reads the web through AllWebs without registering it with SiteAndWebDispose, so
        /// disposing it falls to the caller.
        /// </summary>
        public static SPWeb GetWebNoOpen(SPSite spSite, Guid webGuid)
        {
        	return spSite.AllWebs[webGuid];
        }

        #endregion
        
        #region Version

        public static string[] GetSharepointProductsNames()
		{
            return new string[0];
		}

        /// <summary>
        /// Reports the Microsoft.SharePoint version the executing assembly references, or an empty
        /// Version (0.0) when it has no such reference.
        /// </summary>
        public static Version GetSharepointDllVersion()
        {
            AssemblyName sharePointAssemblyName = Assembly.GetExecutingAssembly().GetReferencedAssemblies().Where(it => it.Name == "Microsoft.SharePoint").FirstOrDefault();
            return sharePointAssemblyName == null ? new Version() : sharePointAssemblyName.Version;
        }

        /// <summary>
        /// Reads SPSite.CompatibilityLevel through reflection so this compiles against object
        /// models lacking that property; when the property is absent the result stays 12.
        /// </summary>
        public static int GetSharepointUIVersion(SPSite spSite)
        {
            int ret = 12;

            PropertyInfo spSite_CompatibilityLevel = typeof(SPSite).GetProperties().Where(it => it.Name == "CompatibilityLevel").FirstOrDefault();

            if(spSite_CompatibilityLevel != null)
            {
                ret = (int)spSite_CompatibilityLevel.GetValue(spSite, null);
            }

            return ret;
        }    
        
        #endregion
        
        #region Delegates
        
        /// <summary>
        /// Tries to bind each method found with Consts.mBindingFlagsAll to delegate type T,
        /// statically or on thisClass; with throwOnBindFailure false, non-matching signatures give
        /// null and are dropped. The result is keyed by method name, so two methods of the same
        /// name that both bind make ToDictionary throw an ArgumentException.
        /// </summary>
        public static Dictionary<string, T> GetDelegates<T>(Object thisClass)
        {
            Dictionary<string, T> delegates = thisClass.GetType().GetMethods(Consts.mBindingFlagsAll)
                .Select(methodInfo => new { methodInfo, delegateClientFunction = (T)(object)(methodInfo.IsStatic ? Delegate.CreateDelegate(typeof(T), methodInfo, false) : Delegate.CreateDelegate(typeof(T), thisClass, methodInfo, false)) })
                .Where(a => a.delegateClientFunction != null)
                .Select(a => new { a.methodInfo.Name, a.delegateClientFunction })
                .ToDictionary(it => it.Name, el => el.delegateClientFunction);
            
            return delegates;
        }
        
        #endregion
            
        #region Base64
        
        /// <summary>
        /// Encodes the text as UTF-16 little-endian bytes before Base64, so "A" becomes bytes 41 00
        /// and then "QQA="; null and empty strings are returned unchanged.
        /// </summary>
        public static string ConvertToBase64String(string text)
        {
            string ret =
                string.IsNullOrEmpty(text) ?
                text :
                Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
            
            return ret;
        }
        
        /// <summary>
        /// Reverses ConvertToBase64String; input that is not valid Base64 makes FromBase64String
        /// throw a FormatException.
        /// </summary>
        public static string ConvertFromBase64String(string cryptedText)
        {
            string ret =
                string.IsNullOrEmpty(cryptedText) ?
                cryptedText :
                Encoding.Unicode.GetString(Convert.FromBase64String(cryptedText));

            return ret;
        }
        
        #endregion
        
        #region Date/Time
        
        /// <summary>
        /// Converts the current UTC time into the time zone set in the web's regional settings.
        /// </summary>
        public static DateTime GetWebTime(SPWeb spWeb)
        {
	        SPTimeZone spTimeZone = spWeb.RegionalSettings.TimeZone;
	        DateTime ret = spTimeZone.UTCToLocalTime(DateTime.UtcNow);
	        return ret;
        }
        
        #endregion
        
        #region Http

        public static void RefreshPage()
        {
            RefreshPage(HttpContext.Current);
        }

        /// <summary>
        /// Redirects to the referring page, or to the current URL when there is no referrer;
        /// passing false keeps the response open, so code after the call still runs.
        /// </summary>
        public static void RefreshPage(HttpContext httpContext)
        {
            httpContext.Response.Redirect((httpContext.Request.UrlReferrer ?? httpContext.Request.Url).AbsoluteUri, false);
        }
                                    
        #endregion
        
        #region TryGetValue
        
        /// <summary>
        /// Any exception thrown by the function is swallowed and default(T) is returned, so a null
        /// or zero result can mean either failure or a real value.
        /// </summary>
        public static T TryGetValue<T>(Func<T> function)
        {
			#region try { .. } catch (Exception ex)

			try
			{
            	return function();
			}
			catch
			{
			}
            
            #endregion
            
            return default(T);
        }
        
        #endregion
        
        #region Features

		public static bool IsFeatureActivated(SPSite spSite, Guid featureGuid)
        {
            bool ret = IsFeatureActivated(spSite.Features, featureGuid);
            return ret;
        }
        
		public static bool IsFeatureActivated(SPWeb spWeb, Guid featureGuid)
        {
            bool ret = IsFeatureActivated(spWeb.Features, featureGuid);
            return ret;
        }
        
        /// <summary>
        /// Features whose Definition is null map to null and never match the guid.
        /// </summary>
        public static bool IsFeatureActivated(SPFeatureCollection features, Guid featureGuid)
        {
            bool ret =
                        	features
                            .Cast<SPFeature>()
                            .Select(it => it.Definition != null ? (Guid?)it.Definition.Id : null)
                            .Contains(featureGuid);
                                    
            return ret;
        }
        
        #endregion
    }
}
