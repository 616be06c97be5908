/*
 * Machine display orientation, with portrait stored as 0 and landscape as 1.
 */
using Newtonsoft.Json;

namespace WinForms_GettingStarted
{
    public enum MachineDisplayMode
    {
        PORTRAIT = 0,
        LANDSCAPE = 1
    }
}
