/*
 * Adapts a fixed array of controls to ITemplate so it can be given wherever a template is
 * expected.
 */
using System.Web.UI;

namespace NorraNo
{
    public class TemplateControl : ITemplate
    {
        Control[] mControls;
        public TemplateControl(Control[] controls)
        {
            mControls = controls;
        }
        public void InstantiateIn(System.Web.UI.Control container)
        {
            // Adds the stored instances themselves, in array order.
            for (int i = 0; i < mControls.Length; i++)
            {
                container.Controls.Add(mControls[i]);
            }
        }
    }
}
