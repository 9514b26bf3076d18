/*
 * Names the four list dialog kinds: new, edit, display and error.
 */
namespace NorraNo
{
    public enum ListDialogType
    {
        New,
        Edit,
        Disp,
        Error
    }
}
