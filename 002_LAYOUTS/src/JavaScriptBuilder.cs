/*
 * Builds JavaScript as strings for application pages. SetStartupScript registers a snippet on a
 * page under a unique key. The other methods return fragments that callers join and pass to it or
 * place in attributes and URLs. SetRibbonEvents wires ribbon links to postbacks whose target is
 * the page and whose argument names the ribbon as sender.
 */
using System.Linq;

namespace NorraNo
{
    public static class JavaScriptBuilder
    {
        /// <summary>
        /// A static counter shared by all pages and threads. Interlocked.Increment gives each
        /// registration a distinct key (script1, script2, ...), because RegisterStartupScript
        /// ignores a second script with the same type and key.
        /// </summary>
        static int mFreeIndex = 0;

        public static void SetStartupScript(object thisClass, System.Web.UI.Page page, string scriptCode)
        {
            page.ClientScript.RegisterStartupScript(
            thisClass.GetType(), "script" + System.Threading.Interlocked.Increment(ref mFreeIndex), "<script type=text/javascript>" + scriptCode + "</script>");
        }

        public static string GetScriptInBodyForEvent(string scriptCode)
        {
            return scriptCode + " return true;";
        }
        public static string GetScriptInBodyForUrl(string scriptCode)
        {
            return "javascript:{" + scriptCode + "}";
        }

        /// <summary>
        /// window.frameElement is null when the page is not inside a frame, so there the script
        /// throws instead of closing a dialog.
        /// </summary>
        public static string DoCloseDialog()
        {
            return "window.frameElement.commitPopup();";
        }

        public static string DoPostBack()
        {
            return DoPostBack("");
        }

        /// <summary>
        /// For example, DoPostBack("x") yields __doPostBack("__Page", "x"); with no argument, an
        /// empty string is sent.
        /// </summary>
        public static string DoPostBack(string arg)
        {
            return "__doPostBack(\"" + Consts.mSenderPage + "\", \"" + arg + "\");";
        }

        public static string DoShowMessage(string message)
        {
            return "alert('" + message + "');";
        }
        /// <summary>
        /// Walks a fixed child-node path from the document and sets that node's text. The try/catch
        /// makes the script do nothing when the path does not exist.
        /// </summary>
        public static string SetTitleSharepointListDialog(string title)
        {
            return
                "try{document.childNodes[1].childNodes[0].childNodes[0].text = '" +
                title + "';}catch(ex){}";
        }

        /// <summary>
        /// Every call uses the window name 'mywindow', so a second call loads into the window
        /// already opened rather than a new one.
        /// </summary>
        public static string DoOpenInNewWindow(string url, int width, int height)
        {
            return "window.open('"+url+"','mywindow','width="+width+",height="+height+",toolbar=yes,location=yes,directories=yes,status=yes,menubar=yes,scrollbars=yes,copyhistory=yes,resizable=yes');";
        }

        /// <summary>
        /// Each button name is matched as a substring of an anchor id, so "Btn1" also hooks
        /// "Btn10". The event argument is built around the literal text "+buttonName+", which in
        /// the emitted script concatenates the matched name at run time.
        /// </summary>
        public static string SetRibbonEvents(string[] ribbonButtonIds)
        {
            var scriptEventForButtonsArray = Shared.ArrayToString(
                ribbonButtonIds.Select(it => "\"" + it + "\"").ToArray(),
                ", ");
            return
                "    var allLinks = document.getElementsByTagName(\"A\");" +
                "    var buttons = [" + scriptEventForButtonsArray + "];" +
                "    for (var i = 0; i < allLinks.length; i++)" +
                "    {" +
                "        var link = allLinks[i];" +
                "        for (var i2 = 0; i2 < buttons.length; i2++)" +
                "        {" +
                "            var buttonName = buttons[i2];" +
                "            if (link.id.indexOf(buttonName) != -1)" +
                "            {" +
                "                link.onclick =" +
                "                    new Function(\"__doPostBack(\\\"" + Consts.mSenderPage + "\\\", \\\"" +
                            Shared.ConvertToClientControlEventArg(Consts.mSenderRibbon, "\"+buttonName+\"", false.ToString()) +
                            "\\\");return true;\");" +
                "            }" +
                "        }" +
                "    }";
        }

        /// <summary>
        /// The document.selection branch measures the caret as the difference between a bookmark
        /// character code taken before and after moving the caret to 0, then moves the caret back.
        /// Other browsers read selectionStart, and 0 is returned when neither path applies.
        /// </summary>
        public static string FunctionGetCaretPosition()
        {
            return
                @"function FunctionGetCaretPosition(parTextBoxId)
{
    var textBox = document.getElementById(parTextBoxId);
    textBox.focus();

    var ret = 0;

    /* Internet Explorer Caret Position (TextArea) */
    if (document.selection && document.selection.createRange)
    {
        var fncCharCodeAt2 =
        new Function(""return document.selection.createRange().getBookmark().charCodeAt(2);"");
        var fncSetCaretPosition =
        new Function(""parTextBoxId"", ""parPosition"", ""var textBox=document.getElementById(parTextBoxId); textBox.focus(); if (textBox.setSelectionRange){textBox.setSelectionRange(parPosition, parPosition); } else if (textBox.createTextRange) { var range = textBox.createTextRange(); range.collapse(true); range.moveEnd(\""character\"", parPosition); range.moveStart(\""character\"", parPosition); range.select(); } return true;"");

        var charCodeAt2 = document.selection.createRange().getBookmark().charCodeAt(2);
        fncSetCaretPosition(parTextBoxId, 0);
        var charCodePos0 = document.selection.createRange().getBookmark().charCodeAt(2);
        ret = charCodeAt2 - charCodePos0;
        fncSetCaretPosition(parTextBoxId, ret);
    }
    /* Firefox Caret Position (TextArea) */
    else
    {
        if (textBox.setSelectionRange)
            ret = textBox.selectionStart;
    }

    return ret;
}";
        }

        /// <summary>
        /// Tries setSelectionRange first and falls back to a collapsed text range moved to the
        /// position.
        /// </summary>
        public static string FunctionSetCaretPosition()
        {
            return
@"function FunctionSetCaretPosition(parTextBoxId, parPosition)
{
	var textBox=document.getElementById(parTextBoxId);
	textBox.focus(); 
	if (textBox.setSelectionRange)
	{
		textBox.setSelectionRange(parPosition, parPosition); 
	}
	else if (textBox.createTextRange) 
	{ 
		var range = textBox.createTextRange(); 
		range.collapse(true); 
		range.moveEnd(""character"", parPosition);
		range.moveStart(""character"", parPosition);
		range.select();
	} 
	return true;
}";
        }
    }
}
