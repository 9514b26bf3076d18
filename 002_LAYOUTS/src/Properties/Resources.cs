/*
 * Holds two string constants: a stylesheet link template with two placeholders, and a sample CAML
 * Where clause on Title.
 */
namespace NorraNo.Properties
{
    internal static class Resources
    {
        // {0} = application name, {1} = layouts folder.
        internal const string Html = "<link rel=\"stylesheet\" type=\"text/css\" href=\"/{1}/{0}/{0}.css\" />";

        internal const string CamlQueryExample = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">Title</Value></Eq></Where>";
    }
}
