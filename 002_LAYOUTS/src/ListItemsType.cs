/*
 * Says which items a list operation covers: none, all, one, or a CAML query.
 */
namespace NorraNo
{
    public enum ListItemsType
    {
        Undefined,
        All,
        One,
        CamlQuery
    }
}
