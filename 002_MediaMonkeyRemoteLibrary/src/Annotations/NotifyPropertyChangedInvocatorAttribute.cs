using System;

namespace MediaMonkey_Remote_Library.Annotations
{
    /// <summary>
    /// Marks the method that raises PropertyChanged.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
