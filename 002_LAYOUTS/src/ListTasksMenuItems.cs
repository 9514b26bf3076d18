/*
 * Commands offered on a list task menu: run now, enable, disable.
 */
namespace NorraNo
{
    public enum ListTasksMenuItems
    {
        Run_now,
        Enable,
        Disable
    }
}
