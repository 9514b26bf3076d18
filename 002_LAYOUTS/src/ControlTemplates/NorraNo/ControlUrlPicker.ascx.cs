/*
 * Exposes a description and URL text box pair as one ValuesGroup, with mVal1 holding the
 * description and mVal2 the URL.
 */
using System;

namespace NorraNo.ControlTemplates.NorraNo
{
    public partial class ControlUrlPicker : My.UserControlWithCheckRightsAndAdditionalProperties
    {

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        public My.ValuesGroup<string, string> UrlValue
        {
            get
            {
                // A new object on each read, so changing it does not reach the text boxes.
                return new My.ValuesGroup<string, string>() { mVal1 = txtDescription.Text, mVal2 = txtUrl.Text };
            }
            set
            {
                txtUrl.Text = value.mVal2;
                txtDescription.Text = value.mVal1;
            }
        }

    }

}
