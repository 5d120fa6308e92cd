/*
 * Choices when MediaMonkey is not running; each Description reads as a sentence ending.
 */
using System.ComponentModel;

namespace MediaMonkey_Remote_Library.Settings
{
    public enum MediaMonkeyNotRunningAction 
    {
        [Description("ask me what to do.")]
        AskUser,

        [Description("do nothing.")]
        DoNothing,

        [Description("start it immediately.")]
        StartIt
    }
}
