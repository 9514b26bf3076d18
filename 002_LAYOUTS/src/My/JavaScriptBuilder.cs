/*
 * Builds JavaScript as C# strings for ASP.NET Web Forms pages under SharePoint. It produces short
 * code fragments (closing a window, posting back, an alert, setting the title, opening a window,
 * wiring ribbon links) and whole caret-position functions, then places code into a script element,
 * an event attribute or a javascript: URL. Fragments are joined by concatenation and then wrapped,
 * and SetStartupScript wraps code and registers it with the page. No state is kept between calls,
 * since every member is static.
 */
using System;
using System.Linq;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using Microsoft.SharePoint.WebPartPages;

namespace My
{    
    public static class JavaScriptBuilder
    {
        /// <summary>
        /// The key gets a new GUID in "N" form (32 hex digits) on each call, so registering
        /// identical code twice emits it twice instead of being merged on type plus key. thisClass
        /// must be non-null because its runtime type is read.
        /// </summary>
        public static void SetStartupScript(Object thisClass, Page page, string scriptCode)
        {
            /* Register Startup Script - must be called in Page_Load */            
            page.ClientScript.RegisterStartupScript(thisClass.GetType(), "script" + Guid.NewGuid().ToString("N"),
                GetScriptInBodyForPage(scriptCode));
        }

        /////////////////////////////////////////////////////////////////////////

        /* script code must be set in body as event value (onclick="..") or java function paramater 'javascript:{...}' (e.g. javascript:LUC_ShowDialog) */

        public static string GetScriptInBodyForPage(string scriptCode)
        {
            // This overload of RegisterStartupScript adds no script tags, so they are added here
            // around the code, which is placed as is.
            return "<script type=text/javascript>" + scriptCode + "</script>";
        }

        public static string GetScriptForEvent(string scriptCode)
        {
            // Appends to a handler body for an attribute such as onclick, e.g. "window.close();"
            // becomes "window.close(); return true;".
            return scriptCode + " return true;";
        }

        public static string GetScriptInBodyForUrl(string scriptCode)
        {
            // The braces make the code one block inside the URL, e.g. "alert('x');" becomes
            // "javascript:{alert('x');}".
            return "javascript:{" + scriptCode + "}";
        }

        /////////////////////////////////////////////////////////////////////////

        public static string GetFunctionUniquePrefixInClass(Object thisClass)
        {
            // Turns a type name into a JavaScript name prefix, e.g. My.Foo gives "My_Foo_". Only
            // dots are replaced, so other characters in FullName, such as the '+' of nested types,
            // stay.
            return thisClass.GetType().FullName.Replace(".", "_") + "_";
        }

        /////////////////////////////////////////////////////////////////////////

        public static string CodeDoCloseDialog()
        {
            return "window.close();";
        }

        public static string CodeDoPostBack()
        {
            // Posts back with an empty argument.
            return CodeDoPostBack("");
        }

        public static string CodeDoPostBack(string arg)
        {
            // The event target is always "__Page" and arg goes between double quotes as is, so it
            // must not contain a double quote; e.g. "Save" gives __doPostBack("__Page", "Save");.
            return "__doPostBack(\"__Page\", \"" + arg + "\");";
        }

        public static string CodeDoShowMessage(string message)
        {
            // The message sits inside single quotes as is.
            return "alert('" + message +"');";
        }

        public static string CodeSetTitleSharepointListDialog(string title)
        {
            // With addDoubleQuotes true the encoder returns an escaped, quoted literal, e.g. Tasks
            // gives document.title = "Tasks";.
            return "document.title = " + HttpUtility.JavaScriptStringEncode(title, true) + ";";
        }

        public static string CodeDoOpenInNewWindow(string url, int width, int height) 
        {
            // The window name is fixed as 'mywindow', so later calls load into the same window;
            // e.g. 800 and 600 give "width=800,height=600,...".
            return "window.open('" + url + "','mywindow','width=" + width + ",height=" + height +
                ",toolbar=yes,location=yes,directories=yes,status=yes,menubar=yes,scrollbars=yes,copyhistory=yes,resizable=yes');";
        }

        public static string CodeSetRibbonEvents(string[] ribbonButtonIds)
        {
            // The script checks every anchor on the page, and any anchor whose id contains a
            // button id as a substring gets its onclick replaced. If it matches several ids, the
            // last one wins. The text "+buttonName+" closes and reopens the JavaScript string
            // literal, so the loop's current name is joined into the handler body that new
            // Function compiles. Each link thus keeps its own name, not the loop's final one.
            return

                "    var allLinks = document.getElementsByTagName(\"A\");" +
                "    var buttons = [" + Shared.ArrayToString(ribbonButtonIds.Select(it => "\"" + it + "\"").ToArray(), ", ") + "];" +

                "    for (var i = 0; i < allLinks.length; i++)" +
                "    {" +
                "        var link = allLinks[i];" +
                "        for (var i2 = 0; i2 < buttons.length; i2++)" +
                "        {" +
                "            var buttonName = buttons[i2];" +
                "            if (link.id.indexOf(buttonName) != -1)" +
                "            {" +
                "                link.onclick =" +
                "                    new Function(\"__doPostBack(\\\"__Page\\\", \\\"" + 
                Shared.ConvertToClientControlEventArg("Ribbon", "\"+buttonName+\"", new string[] { false.ToString() }) + "\\\");return true;\");" +
                "            }" +
                "        }" +
                "    }";

        }

        /// <summary>
        /// The generated function focuses the box and returns 0 when neither path applies. On the
        /// selection path it reads a bookmark char code at index 2, moves the caret to 0, reads
        /// again, and takes the difference; e.g. 57 and 50 give 7. It then puts the caret back at
        /// 7. Otherwise it returns selectionStart.
        /// </summary>
        public static string FunctionGetCaretPosition()
        {
            return
                "function FunctionGetCaretPosition(parTextBoxId)" + Environment.NewLine +
                "{" + Environment.NewLine +

                "    var textBox = document.getElementById(parTextBoxId);" + Environment.NewLine +
                "    textBox.focus();" + Environment.NewLine +
                Environment.NewLine +
                "    var ret = 0;" + Environment.NewLine +
                Environment.NewLine +
                "    /* Internet Explorer Caret Position (TextArea) */" + Environment.NewLine +
                "    if (document.selection && document.selection.createRange)" + Environment.NewLine +
                "    {" + Environment.NewLine +
                "        var fncCharCodeAt2 =" + Environment.NewLine +
                "        new Function(\"return document.selection.createRange().getBookmark().charCodeAt(2);\");" + Environment.NewLine +
                "        var fncSetCaretPosition =" + Environment.NewLine +
                "        new Function(\"parTextBoxId\", \"parPosition\", \"var textBox=document.getElementById(parTextBoxId); textBox.focus(); if (textBox.setSelectionRange){textBox.setSelectionRange(parPosition, parPosition); } else if (textBox.createTextRange) { var range = textBox.createTextRange(); range.collapse(true); range.moveEnd(\\\"character\\\", parPosition); range.moveStart(\\\"character\\\", parPosition); range.select(); } return true;\");" + Environment.NewLine +
                Environment.NewLine +
                "        var charCodeAt2 = document.selection.createRange().getBookmark().charCodeAt(2);" + Environment.NewLine +
                "        fncSetCaretPosition(parTextBoxId, 0);" + Environment.NewLine +
                "        var charCodePos0 = document.selection.createRange().getBookmark().charCodeAt(2);" + Environment.NewLine +
                "        ret = charCodeAt2 - charCodePos0;" + Environment.NewLine +
                "        fncSetCaretPosition(parTextBoxId, ret);" + Environment.NewLine +
                "    }" + Environment.NewLine +
                "    /* Firefox Caret Position (TextArea) */" + Environment.NewLine +
                "    else" + Environment.NewLine +
                "    {" + Environment.NewLine +
                "        if (textBox.setSelectionRange)" + Environment.NewLine +
                "            ret = textBox.selectionStart;" + Environment.NewLine +
                "    }" + Environment.NewLine +

                Environment.NewLine +
                "    return ret;" + Environment.NewLine +
                "}";
        }

        /// <summary>
        /// The generated function collapses the selection to parPosition, either with
        /// setSelectionRange or by collapsing a text range to its start and moving both ends by
        /// parPosition characters. It returns true, so it can end an event handler.
        /// </summary>
        public static string FunctionSetCaretPosition()
        {
            return
                "function FunctionSetCaretPosition(parTextBoxId, parPosition)" + Environment.NewLine +
                "{" + Environment.NewLine +
                "	var textBox=document.getElementById(parTextBoxId);" + Environment.NewLine +
                "	textBox.focus(); " + Environment.NewLine +
                "	if (textBox.setSelectionRange)" + Environment.NewLine +
                "	{" + Environment.NewLine +
                "		textBox.setSelectionRange(parPosition, parPosition); " + Environment.NewLine +
                "	}" + Environment.NewLine +
                "	else if (textBox.createTextRange) " + Environment.NewLine +
                "	{ " + Environment.NewLine +
                "		var range = textBox.createTextRange(); " + Environment.NewLine +
                "		range.collapse(true); " + Environment.NewLine +
                "		range.moveEnd(\"character\", parPosition);" + Environment.NewLine +
                "		range.moveStart(\"character\", parPosition);" + Environment.NewLine +
                "		range.select();" + Environment.NewLine +
                "	} " + Environment.NewLine +
                "	return true;" + Environment.NewLine +
                "}";
        }

        public static string FunctionCopyToClipboard()
        {
            return null;
        }

        public static string FunctionSelectControlText()
        {
            return null;
        }

        public static string FunctionShowDialog()
        {
            return ""; 
        }

        public static string FunctionPageLoad()
        {
            return "";
        }

        public static string CodeDialogUrlParametersStaticVariablesGuid()
        {
            return "";
        }
    }
}
