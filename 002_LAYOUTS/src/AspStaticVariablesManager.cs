/*
 * Stores objects in a dictionary owned by this manager instance, each under a new GUID, and puts
 * that GUID into view state under the manager's full type name so a later lookup can find the
 * object again. The key name is assigned only in SetVariables, so reading a GUID from view state
 * finds nothing until SetVariables has run on the same instance.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace NorraNo
{
    public class AspStaticVariablesManager<T>
    {
        String mViewStateParameterName;
        Dictionary<String, T> mStaticVariables = new Dictionary<string, T>();

        public void SetVariables(StateBag viewState, T thisControl)
        {
            mViewStateParameterName = this.GetType().FullName;

            // The "N" format gives 32 hex digits with no hyphens.
            var variablesGuid = Guid.NewGuid().ToString("N");
            viewState[mViewStateParameterName] = variablesGuid;

            mStaticVariables[variablesGuid] = thisControl;
        }

        public T GetVariables(StateBag viewState)
        {
            return GetVariables(GetVariablesGuid(viewState));
        }

        public T GetVariables(String variablesGuid)
        {
            // A null or unknown GUID returns default(T), which is null for reference types.
            if (variablesGuid == null || !mStaticVariables.Keys.Contains(variablesGuid))
            {
                return default(T);
            }

            return mStaticVariables[variablesGuid];
        }

        public String GetVariablesGuid(StateBag viewState)
        {
            if (!viewState.Keys.Cast<object>().Contains(mViewStateParameterName))
                return null;

            return Shared.ToString(viewState[mViewStateParameterName]);
        }
    }
}
